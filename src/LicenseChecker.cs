/*
 * Fetches one license per product and server, and throws unless it exists and is valid. Each
 * Check*License method goes through GetCachedLicense, which keys a synchronized Hashtable by
 * product, LOCAL_ADDR and SERVER_NAME; on a miss it builds the license through the provider that
 * matches the product. ValidateLicense then turns a null or invalid result into an exception. The
 * dictionary is an instance field, so cached entries last only as long as the LicenseChecker
 * instance.
 */
using System;
using System.Web;
using System.Collections;
using System.ComponentModel;
using ZalroRio;

class LicenseChecker {
    public LicenseChecker() {
    }
    /// <summary>
    /// Null and invalid are reported separately, and the invalid case appends the license's own
    /// reason.
    /// </summary>
    private void ValidateLicense(ChatLicense x) {
        if (x == null) {
            throw new Exception("License File Does Not Exist!");
        }
        if (!x.IsValid) {
            throw new Exception("License File is Invalid: " + x.InvalidMessage);
        }
    }
    public ChatLicense CheckGeneralLicense() {
        ChatLicense key = GetCachedLicense(EnumChatLicense.ZalroRio);
        ValidateLicense(key);
        return key;
    }
    public ChatLicense CheckMessengerLicense() {
        ChatLicense key = GetCachedLicense(EnumChatLicense.CuteMessenger);
        ValidateLicense(key);
        return key;
    }
    public ChatLicense CheckSupportLicense() {
        ChatLicense key = GetCachedLicense(EnumChatLicense.CuteLiveSupport);
        ValidateLicense(key);
        return key;
    }
    
    public ChatLicense GetCachedLicense(EnumChatLicense licenseType) {
        string dictKey = GetDictKey(licenseType);
        // On a miss the provider is called with exceptions enabled and throws on failure, so only
        // licenses it accepted are stored. The lookup and the store are separate steps, so two
        // concurrent misses can each build a license, and the last store wins.
        ChatLicense lis = (ChatLicense)dictLicenses[dictKey];
        if (lis == null) {
            lis = CheckLicense(licenseType);
            dictLicenses[dictKey] = lis;
        }
        return lis;

    }
    protected string GetDictKey(EnumChatLicense licenseType) {
        HttpContext hc = HttpContext.Current;
        if (hc == null) {
            throw new Exception("HttpContext Not Found");
        }

        // Both server variables are required, because a missing one would leave the cache key
        // ambiguous.
        string localServerAddr = hc.Request.ServerVariables["LOCAL_ADDR"];
        string localServerName = hc.Request.ServerVariables["SERVER_NAME"];
        if (localServerAddr == null) {
            throw new Exception("Failed to get the LOCAL_ADDR");
        }
        if (localServerName == null) {
            throw new Exception("Failed to get the SERVER_NAME");
        }
        return licenseType.ToString() + ":" + localServerAddr + ":" + localServerName;
    }
    protected ChatLicense CheckLicense(EnumChatLicense licenseType) {
        return CheckLicense2(licenseType);
    }
    private ChatLicense CheckLicense2(EnumChatLicense licenseType) {

        LicenseProvider licProvider = null;
        // Each enum value maps to its own provider class; any other value throws
        // ArgumentException.
        if (licenseType == EnumChatLicense.ZalroRio) {
            licProvider = new ChatLicenceProvider();
        } else if (licenseType == EnumChatLicense.CuteMessenger) {
            licProvider = new MessengerLicenceProvider();
        } else if (licenseType == EnumChatLicense.CuteLiveSupport) {
            licProvider = new LiveSupportLicenceProvider();
        } else {
            throw new ArgumentException("Unknown license type : " + licenseType.ToString());
        }
        // A LicenseContext constructed directly reports Runtime usage, so this guard passes and
        // the provider's design-time branch is not reached from here.
        LicenseContext context = new LicenseContext();
        if (context.UsageMode != LicenseUsageMode.Runtime)
        {
            throw new Exception("unknown LicenseContext");// included LicenseUsageMode.Designtime
        }
        // allowExceptions is true, so the provider throws LicenseException instead of returning
        // null or an unaccepted license.
        return (ChatLicense)licProvider.GetLicense(context, typeof(ChatLicense), null, true);
    }
    
    private static void Decrypt(byte[] content) {
        int len = content.Length;
        for (int i = 0; i < len; i++)
        {
            content[i] = (byte)(255 - content[i]);
        }
    }

    /// <summary>
    /// The synchronized wrapper makes each individual read and write on the table thread-safe
    /// across concurrent requests.
    /// </summary>
    private Hashtable dictLicenses = Hashtable.Synchronized(new Hashtable());
}
