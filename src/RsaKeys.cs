/// <summary>
/// Supplies the RSA public key, in the .NET XML key format, that ProductLicenseProvider uses to
/// verify license-file signatures.
/// </summary>
internal class RsaKeys
{
    internal static string PublicKeyXml
    {
        get {
            return @"<RSAKeyValue><Modulus>psMD6RY3tMXeLO5Xl+nGzgwhSH7VPmxYDDB8hylyzRTgFfsznf9C/ZAZmIh25ZrPYn+uUW7UnDOH3MV7JzQ2c7gmBTTBsD/vUd+ROKBH6MhPgox68zf9gIC00bh3jaCcm1WvYUTmwDvAD9AdTBuEV4XS2Y67vNqMYP/sxt4QMc0=</Modulus><Exponent>AQAB</Exponent></RSAKeyValue>";
        }
    }
}
