/*
 * Serves the admin license settings over HTTP under ui-api/license. Its actions read the stored
 * license, check a candidate name and key, and save either a new license or a switch back to
 * trial. Every action first checks the EditSettings operation on the caller's token: the two GET
 * actions return null or an empty result when it is missing, while Post calls AssertAuthorized
 * instead. Reading goes through LicenseResolver, checking through LicenseDetailsSource, and saving
 * through LicenseWriter.
 */
using Oblatix.CyveTor.Server.Controllers.WebSite.Admin.Settings.License.Infralution;
using Oblatix.CyveTor.Server.Security;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.DependencyInjection;

namespace Oblatix.CyveTor.Server.Controllers.WebSite.Admin.Settings.License;

[Route("ui-api/license")]
public class LicenseController : Controller
{
	private readonly LicenseDetailsSource _licenseDataProvider;
	private readonly LicenseResolver _licenseReader;
	private readonly LicenseWriter _licenseWriter;
	private readonly IAuthorizationTokenAccessor _authorizationTokenAccessor;

	/// <summary>
	/// The three license services come from the provider rather than from the constructor.
	/// GetRequiredService throws if any of them is not registered.
	/// </summary>
	public LicenseController(IServiceProvider serviceProvider, IAuthorizationTokenAccessor authorizationTokenAccessor)
	{
		_licenseDataProvider = serviceProvider.GetRequiredService<LicenseDetailsSource>();
		_licenseReader = serviceProvider.GetRequiredService<LicenseResolver>();
		_licenseWriter = serviceProvider.GetRequiredService<LicenseWriter>();
		_authorizationTokenAccessor = authorizationTokenAccessor;
	}

	[Authorize]
	[HttpGet]
	public LicenseViewModel Get()
	{
		if (!_authorizationTokenAccessor.Token.IsAuthorized(Operation.EditSettings)) {
			return null!;
		}

		var license = _licenseReader.Resolve();
		if (license == null) {
			return null!;
		}

		// A source license whose Kind is the default value is reported as a trial, with only the
		// seat count filled in.
		if (license.SourceLicense.Kind == default) {
			return new LicenseViewModel {
				LicenseType = "trial",
				Quantity = license.AggregateLicense.SeatCount
			};
		}

		return new LicenseViewModel {
			LicenseType = "license",
			LicenseName = license.SourceLicense.Name,
			LicenseKey = license.SourceLicense.Code,
			FreeUpgradeExpirationDate = license.AggregateLicense.ExpiryDate?.ToDateTime(TimeOnly.MinValue),
			Quantity = license.AggregateLicense.SeatCount,
			LicenseKeyHash = license.AggregateLicense.ProductName
		};
	}

	[Authorize]
	[HttpGet("check")]
	public LicenseCheckResult Check(string licenseName, string licenseKey)
	{
		if (!_authorizationTokenAccessor.Token.IsAuthorized(Operation.EditSettings)) {
			return LicenseCheckResult.Null;
		}

		try {
			// Name and key are trimmed before loading, and null inputs stay null through the ?.
			// operator.
			var license = _licenseDataProvider.LoadLicense(licenseName?.Trim(), licenseKey?.Trim());
			if (license == null) {
				return LicenseCheckResult.InvalidLicenseKey;
			}
			else if (license.IsActive) {
				return LicenseCheckResult.Expired;
			}
			else {
				// The expiry date is turned into a DateTime at TimeOnly.MinValue, which is
				// midnight of that day.
				return new LicenseCheckResult(null, license.ExpiryDate?.ToDateTime(TimeOnly.MinValue), license.SeatCount);
			}
		}
		catch (SHA1EncryptionNotSupportedException) {
			return LicenseCheckResult.SHA1NotSupported;
		}
	}

	[Authorize]
	[HttpPost]
	public async Task Post([FromBody] LicensePostViewModel viewModel, CancellationToken cancellationToken)
	{
		_authorizationTokenAccessor.Token.AssertAuthorized(Operation.EditSettings);

		LicenseKey licenseModel;
		// Only "license" and "trial" are acted on; any other type returns without writing
		// anything.
		switch (viewModel.LicenseType) {
			case "license":
				licenseModel = LicenseKey.Create(viewModel.LicenseName, viewModel.LicenseKey);
				break;
			case "trial":
				licenseModel = LicenseKey.Empty;
				break;
			default:
				return;
		}

		await _licenseWriter.WriteLicenseAsync(licenseModel, cancellationToken);
	}
}
