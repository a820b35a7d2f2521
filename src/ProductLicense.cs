/// <summary>
/// A System.ComponentModel.License holding a key, a holder name shown as LicenseName and a user
/// count shown as Quantity. All three are set once in the constructor, and Dispose does nothing
/// since the class holds only plain values.
/// </summary>
internal class ProductLicense : System.ComponentModel.License
{
	private string _licenseKey;
	private int _userCount;
	private string _licenseHolder;

	public ProductLicense(string licenseKey, int userCount, string licenseHolder)
	{
		_licenseKey = licenseKey;
		_userCount = userCount;
		_licenseHolder = licenseHolder;
	}

	public override string LicenseKey
	{
		get
		{
			return _licenseKey;
		}
	}

	public string LicenseName
	{
		get
		{
			return _licenseHolder;
		}
	}

	public int Quantity
	{
		get
		{
			return _userCount;
		}
	}

	public override void Dispose()
	{
	}
}
