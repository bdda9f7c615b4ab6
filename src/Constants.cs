/*
 * Holds an enum of certificate key algorithms and the fixed strings that the XML signature element
 * classes use: W3C XML-DSig and ETSI XAdES algorithm and namespace URIs, element prefixes, the
 * signing-time format and the Algorithm attribute name.
 */
namespace HardwareTokenHandler;

public enum CertificateAlgorithm
{
    RSA,
    ECDsa

}

public static class Constants
{
    public const string DsigECDsaSHA384Url = "http://www.w3.org/2001/04/xmldsig-more#ecdsa-sha384";
    public const string DsigECDsaSHA256Url = "http://www.w3.org/2001/04/xmldsig-more#ecdsa-sha256";
    public const string DsigExcC14NTransformUrl = "http://www.w3.org/2001/10/xml-exc-c14n#";
    public const string DsigSHA512Url = "http://www.w3.org/2001/04/xmlenc#sha512";
    public const string DsigRSASHA512MGF1Url = "http://www.w3.org/2007/05/xmldsig-more#sha512-rsa-MGF1";
    public const string DsigNamespaceUrl = "http://www.w3.org/2000/09/xmldsig#";
    public const string XadesNamespaceUri = "http://uri.etsi.org/01903/v1.3.2#";
    /// <summary>
    /// Used as the Type value of a Reference in SignedInfo, not as an XML namespace.
    /// </summary>
    public const string SignedPropertiesNamespaceUri = "http://uri.etsi.org/01903#SignedProperties";
    public const string XadesNamespacePrefix = "xades";
    public const string DsNamespacePrefix = "ds";
    public const string TimestampFormat = "yyyy-MM-ddTHH:mm:ssZ";
    public const string AlgorithmAttribute = "Algorithm";
}
