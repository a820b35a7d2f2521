/*
 * Response for the stored license. Trial responses fill only the type and quantity, while licensed
 * ones add the name, key, upgrade expiry and hash field.
 */
namespace Oblatix.CyveTor.Server.Controllers.WebSite.Admin.Settings.License;

public class LicenseViewModel
{
	public string? LicenseType { get; set; }

	public string? LicenseName { get; set; }

	public string? LicenseKey { get; set; }

	public DateTime? FreeUpgradeExpirationDate { get; set; }

	public int? Quantity { get; set; }

	public string LicenseKeyHash { get; set; } = null!;
}
