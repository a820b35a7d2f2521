/*
 * Holds the outcome of checking a license name and key. It carries either an error code string, or
 * on success the free-upgrade expiry date and seat quantity. Shared static instances stand for the
 * fixed outcomes.
 */
namespace Oblatix.CyveTor.Server.Controllers.WebSite.Admin.Settings.License;

public class LicenseCheckResult
{
	/// <summary>
	/// All three values are null. The controller returns this when the caller lacks the settings
	/// permission.
	/// </summary>
	public static LicenseCheckResult Null = new LicenseCheckResult(null, null, null);
	public static LicenseCheckResult InvalidLicenseKey = new LicenseCheckResult("Invalid", null, null);
	public static LicenseCheckResult Expired = new LicenseCheckResult("Expired", null, null);
	public static LicenseCheckResult SHA1NotSupported = new LicenseCheckResult("SHA1NotSupported", null, null);

	public LicenseCheckResult(string errorMessage, DateTime? freeUpgradeExpirationDate, int? quantity)
	{
		ErrorMessage = errorMessage;
		FreeUpgradeExpirationDate = freeUpgradeExpirationDate;
		Quantity = quantity;
	}

	public string? ErrorMessage { get; }

	public DateTime? FreeUpgradeExpirationDate { get; }

	public int? Quantity { get; }
}
