/*
 * Parses a semicolon-separated license string into fields and decides, once and only in the
 * constructor, whether it is valid for the current web request. The constructor reads ten fields
 * by position and parses the expiry with ParseDate. It normalizes the request host with
 * NormalizeDomain, then applies the rule picked by the license-type field; a product-version check
 * runs after that rule and can override it. An exception inside the parsing block, including one
 * from a key with fewer than ten parts, marks the license invalid and uses the exception text as
 * the reason. IsValid and InvalidMessage expose the outcome, and the other properties return the
 * parsed fields.
 */
using System;
using System.ComponentModel;
using System.Globalization;

using System.Net;
using System.Web;

internal class ChatLicense : License
{
	/// <summary>
	/// Set by the type rule below and then possibly cleared by the version check, so it ends true
	/// only when neither of them fails.
	/// </summary>
	private bool _valid = true;

    public string InvalidMessage
    {
        get
        {
            return _invalidmessage;
        }
    }

	public ChatLicense(Type type, string key)
	{
		this._type = type;
		this._key = key;

		#region ParseLicenseKey
		// An empty key is rejected before splitting; a null key would throw here, outside the try,
		// and escape the constructor.
		if (key.Length == 0)
		{
			_invalidmessage = " no key ? ";
			_valid = false;
			return;
		}
		try
		{
			// Fields are positional, with index 9 holding the expiry. A key with fewer than ten
			// parts throws IndexOutOfRangeException, which is caught below as invalid; extra parts
			// are ignored.
			string[] licparts = key.Split(';');
			_country = licparts[0];
			_locale = licparts[1];
			_organization = licparts[2];
			_orderid = licparts[3];
			_productid = licparts[4];
			_productVersion = licparts[5];
			_appType = licparts[6];
			_remotehost = licparts[7];
			_remoteaddress = licparts[8];

			string exdate = licparts[9];
			// An unparseable expiry falls back to a fixed date in the past rather than failing, so
			// the expiry-checked types 0 and 4 then come out expired.
			try
			{
				_expiresdatetime = ParseDate(exdate);
			}
			catch
			{
				_expiresdatetime = ParseDate("09/09/2003");
			}

			_remotehost = _remotehost.ToLower();

			// Needs HttpContext.Current; outside a request this throws and is caught below, which
			// marks the license invalid.
			string currentdomain = HttpContext.Current.Request.Url.Host.ToLower();
            currentdomain = ChatLicense.NormalizeDomain(currentdomain);

			string locaddr = HttpContext.Current.Request.ServerVariables["LOCAL_ADDR"].ToLower();
			IPAddress[] ips = Dns.GetHostByName(Dns.GetHostName()).AddressList;
			string allip = string.Empty;
			for (int i = 0; i < ips.Length; i++)
			{
				allip = allip + ips[i].ToString() + ";";
			}

            // Type 0 needs both an unexpired date and a localhost request; types 1 to 3 accept
            // localhost before they compare the key against the site.
            if (_appType == "0") { //trial
                _valid = (_expiresdatetime > DateTime.Now && string.Compare(currentdomain, "localhost", true, CultureInfo.InvariantCulture) == 0);
                if (!_valid) {
                    _invalidmessage = "Trial license expired!";
                }
            } else if (_appType == "1") {//domain
                // This is a substring test on the lower-cased host list. For example, a remotehost
                // of "a.com;b.com" accepts normalized host "b.com", and it also accepts any host
                // whose text appears inside that list.
                _valid = (string.Compare(currentdomain, "localhost", true, CultureInfo.InvariantCulture) == 0 || _remotehost.IndexOf(currentdomain) != -1);
                if (!_valid) {
                    _invalidmessage = "Domain not match!";
                }
            } else if (_appType == "2") {//ipaddress
                _valid = (string.Compare(currentdomain, "localhost", true, CultureInfo.InvariantCulture) == 0 || _remoteaddress.IndexOf(locaddr) != -1);
                if (!_valid) {
                    _invalidmessage = "IP not match!";
                }
            } else if (_appType == "3") {//small business
                // Unlike type 1, this needs an exact case-insensitive match against the trimmed
                // remotehost.
                _valid = (string.Compare(currentdomain, "localhost", true, CultureInfo.InvariantCulture) == 0 || string.Compare(currentdomain, _remotehost.Trim(), true, CultureInfo.InvariantCulture) == 0);
                if (!_valid) {
                    _invalidmessage = "Small business license: Domain not match!";
                }
            } else if (_appType == "4") { //trial releases
                // Checks only the expiry, with no host or address restriction.
                _valid = (_expiresdatetime > DateTime.Now);
                if (!_valid) {
                    _invalidmessage = "Trial license license expired! ";
                }
            } else if (_appType == "5") {
                _valid = true;
            } else {
                _invalidmessage = "wrong license type " + _appType;
                _valid = false;
            }
			// Runs after every type rule, so a wrong version invalidates even type 5 and replaces
			// any earlier message.
			if (_productVersion !="510406")
			{
				_invalidmessage="Product version not match";
				_valid =false;
			}
		}
		catch(Exception ec)
		{
			_invalidmessage ="exception:"+ec.Message;
			_valid =false;
		}
        #endregion
    }

    internal static string NormalizeDomain(string domain) {
        domain = domain.ToLower();
        string[] parts = domain.Split('.');
        if (parts.Length < 3) {
            return domain;
        }
        string[] endStrs = new string[] { "com", "net", "gov", "edu", "org", "biz", "name", "info", "cc", "tv" };
        foreach (string end in endStrs) {
            if (domain.EndsWith("." + end)) {
                //return sufix xxx.com
                return parts[parts.Length - 2] + "." + end;
            } else if (parts[parts.Length - 2] == end) {
                //return end xx.info.cn
                return parts[parts.Length - 3] + "." + end + "." + parts[parts.Length - 1];
            }
        }
        if (domain.StartsWith("www.")) {
            return domain.Remove(0, 4);
        }
        return domain;
    }

    /// <summary>
    /// Expects day/month/year. Leading zeros are trimmed before parsing, so "05" and "03" become
    /// day 5 and month 3. An all-zero part becomes empty and makes int.Parse throw, too few parts
    /// throw IndexOutOfRangeException, and out-of-range values throw from the DateTime constructor.
    /// </summary>
    public static System.DateTime ParseDate(string str) {
        string[] parts = str.Split('/');//dd/mm/yyyy
        int day = int.Parse(parts[0].TrimStart('0'));
        int month = int.Parse(parts[1].TrimStart('0'));
        int year = int.Parse(parts[2].TrimStart('0'));
        return new DateTime(year, month, day);
    }

    #region fields
    private Type _type;

	private string _key;
	private string _country;
	private string _locale;
	private string _organization;
	private string _orderid;
	private string _productid;
	private string _productVersion;
    private string _appType;
    public string LicenseType {
        get {
            return _appType;
        }
    }

    private string _remotehost;
    public string Remotehost {
        get {
            return _remotehost;
        }
    }

    private string _remoteaddress;
    public string Remoteaddress {
        get {
            return _remoteaddress;
        }
    }

    private DateTime _expiresdatetime;
    public DateTime Expiresdatetime {
        get {
            return _expiresdatetime;
        }
    }

    public bool IsValid {
        get {
            return _valid;
        }
    }

    #endregion

    /// <summary>
    /// Returned by InvalidMessage when no rule has set a message, which includes licenses that stay
    /// valid.
    /// </summary>
    private string _invalidmessage = "Unknown reason";

    public override string LicenseKey
    {
        get { return _key; }
    }

    public Type LicensedType
    {
        get { return _type; }
    }

    public string Country
    {
        get { return this._country; }
    }

    public string Locale
    {
        get { return this._locale; }
    }

    public string Organization
    {
        get { return this._organization; }
    }

    public string OrderID
    {
        get { return this._orderid; }
    }

    public string ProductID
    {
        get { return this._productid; }
    }

    public string ProductVersion
    {
        get { return this._productVersion; }
    }


	public override void Dispose()
	{
	}
}
