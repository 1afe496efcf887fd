/*
 * Loads, verifies and caches license files for three products. Each public provider class only
 * creates a ProductLicenseProvider set to its product type and forwards GetLicense to it. That
 * method first looks in a static per-product cache keyed by the requested Type. On a miss it
 * locates the file, reads a versioned binary layout, checks an RSA SHA-1 signature over the
 * encrypted payload, DES-decrypts the payload to text, checks its product field, and builds a
 * ChatLicense that is validity-checked before it is cached. Failures travel as a message string
 * and become a LicenseException only when allowExceptions is set.
 */
using System;
using System.Collections.Specialized;
using System.Configuration;
using System.ComponentModel;
using System.Web;
using System.IO;
using System.Security.Cryptography;
using ZalroRio;

namespace ZalroRio {
    /// <summary>
    /// Providers are created per call, so the only state kept between calls is in
    /// ProductLicenseProvider's static caches.
    /// </summary>
    public class ChatLicenceProvider : LicenseProvider
    {
        public override License GetLicense
            (LicenseContext context, Type type,
            object instance, bool allowExceptions)
        {
            return new ProductLicenseProvider() {
                ProductType = EnumChatLicense.ZalroRio
            }.GetLicense(context, type, instance, allowExceptions);
        }

    }
    public class MessengerLicenceProvider : LicenseProvider {
        public override System.ComponentModel.License GetLicense
            (LicenseContext context, Type type,
            object instance, bool allowExceptions)
        {
            return new ProductLicenseProvider() {
                ProductType=EnumChatLicense.CuteMessenger
            }.GetLicense(context, type, instance, allowExceptions);
        }

    }
    public class LiveSupportLicenceProvider : LicenseProvider {
        public override System.ComponentModel.License GetLicense
            (LicenseContext context, Type type,
            object instance, bool allowExceptions)
        {
            return new ProductLicenseProvider() {
                ProductType = EnumChatLicense.CuteLiveSupport
            }.GetLicense(context, type, instance, allowExceptions);
        }

    }
}

class ProductLicenseProvider : LicenseProvider {
    private EnumChatLicense _productType;
    public EnumChatLicense ProductType {
        get {
            return _productType;
        }
        set {
            _productType = value;
        }
    }

    /// <summary>
    /// Lazily built 8-byte key that is used as both the DES key and the IV during decryption.
    /// </summary>
    private static byte[] _desKey;
    private static byte[] DesKey {
        get {
            if (_desKey == null) {
                _desKey = new byte[8];
                _desKey[0] = 0x00;
                _desKey[1] = 0x00;
                _desKey[2] = 0x00;
                _desKey[3] = 0x00;
                _desKey[4] = 0x00;
                _desKey[5] = 0x00;
                _desKey[6] = 0x00;
                _desKey[7] = 0x00;
            }
            // Returns a copy, so the shared array cannot be changed through a cipher or a caller.
            return (byte[])_desKey.Clone();
        }
    }

    static ProductLicenseProvider() {
    }
    /// <summary>
    /// Maps a requested Type to its accepted license; adding the same Type again replaces the
    /// earlier entry.
    /// </summary>
    private sealed class LicenseCache
    {
        private System.Collections.IDictionary _licenses;
        public LicenseCache() {
            _licenses = new HybridDictionary();
        }
        public void AddLicense(Type objectType, ChatLicense license) {
            if (objectType == null) {
                throw new ArgumentNullException("objectType");
            }
            if (license == null) {
                throw new ArgumentNullException("license");
            }
            _licenses[objectType] = license;
        }

        public ChatLicense GetLicense(Type objectType) {
            if (objectType == null) {
                throw new ArgumentNullException("objectType");
            }
            // A Type that is not present also yields null, because the HybridDictionary indexer
            // returns null for missing keys.
            if (_licenses.Count == 0)
                return null;
            return (ChatLicense)_licenses[objectType];
        }

        public void RemoveLicense(Type objectType) {
            if (objectType == null) {
                throw new ArgumentNullException("objectType");
            }
            _licenses.Remove(objectType);
        }
    }
    /// <summary>
    /// There is one cache per product. They are static so they outlive the per-call provider
    /// instances, and each is created lazily in its getter without locking.
    /// </summary>
    private static LicenseCache _chatCache;
    private static LicenseCache _messengerCache;
    private static LicenseCache _supportCache;
    private static LicenseCache ChatCache {
        get {
            if (_chatCache == null) {
                _chatCache = new LicenseCache();
            }
            return _chatCache;
        }
    }

    private static LicenseCache MessengerCache {
        get {
            if (_messengerCache == null) {
                _messengerCache = new LicenseCache();
            }
            return _messengerCache;
        }
    }
    private static LicenseCache SupportCache {
        get {
            if (_supportCache == null) {
                _supportCache = new LicenseCache();
            }
            return _supportCache;
        }
    }

    internal ChatLicense CreateLicense(Type type, string key) {
        return new ChatLicense(type, key);
    }

    /// <summary>
    /// The empty key makes ChatLicense mark the result invalid with its no-key message.
    /// </summary>
    internal ChatLicense CreateDesignTimeLicense(Type type) {
        return new ChatLicense(type, string.Empty);
    }

    public override License GetLicense(LicenseContext context, Type type, object instance, bool allowExceptions) {
        // Design time returns that invalid license directly and does not throw, even when
        // allowExceptions is set.
        if (context.UsageMode == LicenseUsageMode.Designtime) {
            return CreateDesignTimeLicense(type);
        }
        ChatLicense lic = null;
        string message = null;
        // first look in the cache to see if we already have a license:
        if (ProductType == EnumChatLicense.ZalroRio) {
            lic = ChatCache.GetLicense(type);
        } else if (ProductType == EnumChatLicense.CuteMessenger) {
            lic = MessengerCache.GetLicense(type);
        } else if (ProductType == EnumChatLicense.CuteLiveSupport) {
            lic = SupportCache.GetLicense(type);
        }
        // IsValid is fixed at construction and only licenses that passed are added, so a cached
        // entry is returned here without reading the file.
        if (lic != null) {
            if (this.CheckLicenseValidity(lic, out message)) {
                // the cached one was valid, returning do so:
                return lic;
            } else {
                lic = null;
                if (message == null) {
                    message = "ValidateLicense failed";
                }
            }
        } else {
            // Cached license not available, looking for file license

            string licDir = FindLicenseFile();
            if (licDir == null) {
                message = "License file not found";
            } else {
                byte[] sign = null;
                byte[] data_encrypted = null;
                string licenseData = null;

                // Layout: an 8-byte double version that must be 3.0, then 123 skipped bytes, an
                // Int32 length with that many payload bytes, 234 skipped bytes, an Int32 length
                // with that many signature bytes, and 345 skipped bytes. A file that ends before a
                // ReadDouble or ReadInt32 throws EndOfStreamException out of GetLicense, whatever
                // allowExceptions is.
                using (Stream stream = new FileStream(licDir, FileMode.Open, FileAccess.Read, FileShare.Read)) {
                    BinaryReader sr = new BinaryReader(stream);
                    double version = sr.ReadDouble();
                    if (version != 3.0) {
                        message = "You are using an incorrect license file.";
                    } else {
                        sr.ReadBytes(123);
                        Int32 dataLength = sr.ReadInt32();
                        data_encrypted = sr.ReadBytes(dataLength);
                        sr.ReadBytes(234);
                        Int32 signLength = sr.ReadInt32();
                        sign = sr.ReadBytes(signLength);
                        sr.ReadBytes(345);
                    }
                }

                if (message == null) {
                    // The signature covers the still-encrypted bytes, so it is checked before any
                    // decryption.
                    if (!VerifySignature(data_encrypted, sign)) {
                        message = "Wrong sign.";
                    } else {
                        using (MemoryStream buffer = new MemoryStream(data_encrypted)) {
                            // DESCryptoServiceProvider defaults to CBC mode with PKCS7 padding. A
                            // wrong key or corrupt data surfaces as a CryptographicException,
                            // which is caught below.
                            DESCryptoServiceProvider DECipher = new DESCryptoServiceProvider();
                            DECipher.Key = DesKey;
                            DECipher.IV = DesKey;
                            ICryptoTransform decrypt = DECipher.CreateDecryptor();
                            try {
                                using (Stream INSTREAM = new CryptoStream(buffer, decrypt, CryptoStreamMode.Read)) {
                                    licenseData = new StreamReader(INSTREAM, System.Text.Encoding.UTF8).ReadToEnd();
                                }
                            } catch (Exception eUnk) {
                                message = "Failed to decrypt data , " + eUnk.Message;
                            }
                        }

                        if (message == null) {
                            // On a mismatch ValidateLicenseData throws, and that exception is not
                            // caught here, so it leaves GetLicense directly.
                            if (!ValidateLicenseData(type, licenseData)) {
                                message = "Failed to validate license data";
                            } else {
                                ChatLicense fileLic = null;
                                try {
                                    fileLic = this.CreateLicense(type, licenseData);
                                } catch (Exception ec1) {
                                    message = ec1.Message;
                                }
                                // CheckLicenseValidity overwrites message and clears it when the
                                // license passes. Only licenses that pass are cached, so later
                                // calls for the same Type skip the file.
                                if (fileLic != null && CheckLicenseValidity(fileLic, out message)) {
                                    lic = fileLic;
                                    if (ProductType == EnumChatLicense.ZalroRio) {
                                        ChatCache.AddLicense(type, lic);
                                    } else if (ProductType == EnumChatLicense.CuteMessenger) {
                                        MessengerCache.AddLicense(type, lic);
                                    } else if (ProductType == EnumChatLicense.CuteLiveSupport) {
                                        SupportCache.AddLicense(type, lic);
                                    }
                                }
                            }
                        }
                    }
                }
            }
        }

        // Without allowExceptions a failure returns null and the message is dropped.
        if (allowExceptions) {
            if (lic == null || message != null) {
                if (message == null || message == "") {
                    message = "A valid license cannot be granted for this product. The license file are missing or corrupt.";
                }
                throw new LicenseException(type, instance, message);
            }
        }
        return lic;
    }

    /// <summary>
    /// Tries a CSP in the machine key store first, then falls back to the default store, and
    /// reports failure if neither can be created. It then verifies a SHA-1 signature of data
    /// against sign using the embedded public key.
    /// </summary>
    private bool VerifySignature(byte[] data, byte[] sign) {

        RSACryptoServiceProvider rsa;
        try {
            rsa = new RSACryptoServiceProvider(new CspParameters {
                Flags = CspProviderFlags.UseMachineKeyStore
            });
        } catch {
            //没有权限时
            try {
                rsa = new RSACryptoServiceProvider();
            } catch {
                return false;
            }
        }
        rsa.FromXmlString(RsaKeys.PublicKeyXml);
        bool result = rsa.VerifyData(data, "SHA1", sign);
        // Clear releases the provider's key resources before the result is returned.
        rsa.Clear();

        return result;
    }

    /// <summary>
    /// Search for license file using a config file entry
    /// </summary>
    /// <returns></returns>
    private string FindLicenseFile() {

        // Search order: the app setting named after the product plus "License", first as a path as
        // given and then mapped as a virtual path; then the licenses and bin folders under the
        // application root; then bin at the site root. It returns null when no candidate exists.
        string licDir = System.Configuration.ConfigurationSettings.AppSettings[ProductType.ToString() + "License"];
        if (File.Exists(licDir)) {
            return licDir;
        }

        licDir = HttpContext.Current.Server.MapPath(licDir);
        if (File.Exists(licDir)) {
            return licDir;
        }

        licDir = HttpContext.Current.Server.MapPath("~/licenses/" + ProductType.ToString() + ".lic");
        if (File.Exists(licDir)) {
            return licDir;
        }
        licDir = HttpContext.Current.Server.MapPath("~/bin/" + ProductType.ToString() + ".lic");
        if (File.Exists(licDir)) {
            return licDir;
        }
        licDir = HttpContext.Current.Server.MapPath("~/licenses/" + ProductType.ToString() + ".lic");
        if (File.Exists(licDir)) {
            return licDir;
        }

        licDir = HttpContext.Current.Server.MapPath("~/bin/" + ProductType.ToString() + ".lic");
        if (File.Exists(licDir)) {
            return licDir;
        }

        // in case of Co-hosting
        try {
            // A root-relative path maps against the site root rather than the application. MapPath
            // may throw for such paths, so each attempt is wrapped and a failure just moves on.
            licDir = HttpContext.Current.Server.MapPath("/bin/" + ProductType.ToString() + ".lic");
            if (File.Exists(licDir)) {
                return licDir;
            }

        } catch {
        }
        try {
            licDir = HttpContext.Current.Server.MapPath("/bin/" + ProductType.ToString() + ".lic");
            if (File.Exists(licDir)) {
                return licDir;
            }
        } catch {
        }

        return null;
    }

    /// <summary>
    /// Builds a user-facing explanation keyed on the license type and appends the license's own
    /// reason. Types 1 and 2 re-read the request host or address for the text, while type 3, type 5
    /// and unknown types get only the generic header. A valid license returns true with a null
    /// message.
    /// </summary>
    internal bool CheckLicenseValidity(ChatLicense lic, out string message) {
        message = null;
        string prompt = string.Empty;
        if (!lic.IsValid) {
            if (lic.LicenseType == "0") { //trial     
                prompt = "The License for " + ProductType.ToString() + " is not valid. \n\n";
                prompt += " You are using a trial license and the trial period has expired. \n\n";
                prompt += " If you would like to extend your trial period, please write to support@chatvendor.example.\n";
            } else if (lic.LicenseType == "1") {//domain
                string currentdomain = HttpContext.Current.Request.Url.Host.ToLower();
                currentdomain = ChatLicense.NormalizeDomain(currentdomain);
                prompt = "The License for " + ProductType.ToString() + " is not valid. \n\n";
                prompt += " You are using a domain license file. \n\n";
                prompt += " The domain name in the license file doesn't match the actual domain name (" + currentdomain + ") of the web site. \n";
            } else if (lic.LicenseType == "2") {//ipaddress
                string locaddr = HttpContext.Current.Request.ServerVariables["LOCAL_ADDR"].ToLower();
                prompt = "The License for " + ProductType.ToString() + " is not valid. \n\n";
                prompt += " You are using an IP license file. \n\n";
                prompt += " The IP address in the license file doesn't match the actual IP address(" + locaddr + ") of the web site. \n";
            } else if (lic.LicenseType == "4") { //trial releases
                prompt = "The License for " + ProductType.ToString() + " is not valid. \n\n";
                prompt += " You are using a trial license and the trial period has expired. \n\n";
                prompt += " If you would like to extend your trial period, please write to support@chatvendor.example.\n";
            } else {
                prompt = "The License for " + ProductType.ToString() + " is not valid. \n\n";
            }
            if (lic.InvalidMessage != null && lic.InvalidMessage != "") {
                prompt += lic.InvalidMessage;
            }
            message = prompt;
            return false;
        }
        return true;
    }

    #region LicenseDataParser
    /// <summary>
    /// Requires exactly ten fields, unlike ChatLicense, which accepts more. Field 4, the one
    /// ChatLicense stores as the product id, must equal the product name plus a fixed suffix,
    /// ignoring case. Either failure throws with the details, so the method returns only true.
    /// </summary>
    protected bool ValidateLicenseData(Type type, string licenseData) {

        string[] parts = licenseData.Split(';');

        if (parts.Length == 10) {
            string checkStr = ProductType.ToString() + " for asp.net is licensed.";//use string.Compare ignorecase
            bool rt = string.Compare(checkStr, parts[4], true, System.Globalization.CultureInfo.InvariantCulture) == 0;
            if (!rt) {
                throw new Exception(checkStr + " != " + parts[4]);
            }
            return rt;
        } else {
            throw new Exception("parts.Length != 10");
        }
    }
    #endregion


}
