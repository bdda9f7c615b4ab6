/*
 * Builds the element tree of a XAdES signature on top of XmlDocument. Each class is an XmlElement
 * whose constructor creates its own fixed children and attributes, so constructing Signature
 * builds the whole ds:Signature subtree in one call. The elements are owned by the supplied
 * document but stay detached until a caller appends them. One id string is passed through the
 * constructors and spliced into Id, Target, URI and ObjectReference values so that the parts point
 * at each other. Algorithm attributes come from Constants, using SHA-512 digests and exclusive
 * canonicalization.
 */
namespace HardwareTokenHandler.Xades.XmlElements;

using System;
using System.Collections.Generic;
using System.Xml;

public class Cert : XmlElement
{
    public Cert(XmlDocument doc, string digest, string issuer) : base(Constants.XadesNamespacePrefix, "Cert", Constants.XadesNamespaceUri, doc)
    {
        this.AppendChild(new CertDigest(doc, digest));
        this.AppendChild(new IssuerSerialV2(doc, issuer));
    }
}

public class CertDigest : XmlElement
{
    /// <summary>
    /// Pairs the SHA-512 DigestMethod with the given digest string, which is written as text
    /// without any check or encoding.
    /// </summary>
    public CertDigest(XmlDocument doc, string digest) : base(Constants.XadesNamespacePrefix, "CertDigest", Constants.XadesNamespaceUri, doc)
    {
        this.AppendChild(new DigestMethod(doc));
        this.AppendChild(new DigestValue(doc, digest));
    }
}

public class CanonicalizationMethod : XmlElement
{
    public CanonicalizationMethod(XmlDocument doc) : base(Constants.DsNamespacePrefix, "CanonicalizationMethod", Constants.DsigNamespaceUrl, doc)
    {
        this.SetAttribute(Constants.AlgorithmAttribute, Constants.DsigExcC14NTransformUrl);
    }
}

public class DataObjectFormat : XmlElement
{
    public DataObjectFormat(XmlDocument doc, string id, string mimeType) : base(Constants.XadesNamespacePrefix, "DataObjectFormat", Constants.XadesNamespaceUri, doc)
    {
        // The id arrives already suffixed by SignedDataObjectProperties, so for id "abc-1" the
        // value is "#r-id-abc-1", which is the Id of the PDF Reference that SignedInfo builds.
        this.SetAttribute("ObjectReference", $"#r-id-{id}");
        this.AppendChild(new MimeType(doc, mimeType));
    }
}

public class DigestMethod : XmlElement
{
    public DigestMethod(XmlDocument doc) : base(Constants.DsNamespacePrefix, "DigestMethod", Constants.DsigNamespaceUrl, doc)
    {
        this.SetAttribute(Constants.AlgorithmAttribute, Constants.DsigSHA512Url);
    }
}

public class DigestValue : XmlElement
{
    public DigestValue(XmlDocument doc, string value) : base(Constants.DsNamespacePrefix, "DigestValue", Constants.DsigNamespaceUrl, doc)
    {
        this.InnerText = value;
    }
}

public class IssuerSerialV2 : XmlElement
{
    public IssuerSerialV2(XmlDocument doc, string issuer) : base(Constants.XadesNamespacePrefix, "IssuerSerialV2", Constants.XadesNamespaceUri, doc)
    {
        // The issuer string is stored as plain text, and no serial-number encoding is done here.
        this.InnerText = issuer;
    }
}

public class KeyInfo : XmlElement
{
    public KeyInfo(XmlDocument doc, List<string> certInfo) : base(Constants.DsNamespacePrefix, "KeyInfo", Constants.DsigNamespaceUrl, doc)
    {
        this.AppendChild(new X509Data(doc, certInfo));
    }
}

public class MimeType : XmlElement
{
    public MimeType(XmlDocument doc, string mimeType) : base(Constants.XadesNamespacePrefix, "MimeType", Constants.XadesNamespaceUri, doc)
    {
        this.InnerText = mimeType;
    }
}

public class Object : XmlElement
{
    /// <summary>
    /// Kept as a property so the QualifyingProperties element stays reachable after construction,
    /// and it is appended as Object's only child.
    /// </summary>
    public QualifyingProperties QualifyingProperties { get; }

    public Object(XmlDocument doc, string id) : base(Constants.DsNamespacePrefix, "Object", Constants.DsigNamespaceUrl, doc)
    {
        this.QualifyingProperties = new QualifyingProperties(doc, id);
        this.AppendChild(this.QualifyingProperties);
    }
}

public class QualifyingProperties : XmlElement
{
    public QualifyingProperties(XmlDocument doc, string id) : base(Constants.XadesNamespacePrefix, "QualifyingProperties", Constants.XadesNamespaceUri, doc)
    {
        // Target points back at the enclosing Signature, whose Id is "id-{id}"; for id "abc" the
        // Id is id-abc and the Target is #id-abc.
        this.SetAttribute("Target", $"#id-{id}");
    }
}

public class Reference : XmlElement
{
    /// <summary>
    /// Created bare, and SignedInfo adds the Id, URI, Type and children to each instance.
    /// </summary>
    public Reference(XmlDocument doc) : base(Constants.DsNamespacePrefix, "Reference", Constants.DsigNamespaceUrl, doc)
    {
    }
}

public class Signature : XmlElement
{
    public SignedInfo SignedInfo { get; }
    public SignatureValue SignatureValue { get; }
    public Object Object { get; }

    /// <summary>
    /// Children are appended in the XML-DSig order SignedInfo, SignatureValue, KeyInfo, Object. The
    /// digests arrive as already computed strings, and nothing here computes or checks them.
    /// </summary>
    public Signature(XmlDocument doc, string id, string fileUri, string fileDigest, string jsonDigest, string signedPropertiesDigest, List<string> certInfo)
        : base(Constants.DsNamespacePrefix, "Signature", Constants.DsigNamespaceUrl, doc)
    {
        this.SetAttribute("Id", $"id-{id}");

        this.SignedInfo = new SignedInfo(doc, id, fileUri, fileDigest, jsonDigest, signedPropertiesDigest);
        this.AppendChild(this.SignedInfo);

        // SignatureValue gets only an Id of value-id-{id} and no text, because its class sets no
        // value.
        this.SignatureValue = new SignatureValue(doc, id);
        this.AppendChild(this.SignatureValue);

        this.AppendChild(new KeyInfo(doc, certInfo));

        this.Object = new Object(doc, id);
        this.AppendChild(this.Object);
    }
}

public class SignatureMethod : XmlElement
{
    public SignatureMethod(XmlDocument doc) : base(Constants.DsNamespacePrefix, "SignatureMethod", Constants.DsigNamespaceUrl, doc)
    {
    }
}

public class SignatureValue : XmlElement
{
    public SignatureValue(XmlDocument doc, string id) : base(Constants.DsNamespacePrefix, "SignatureValue", Constants.DsigNamespaceUrl, doc)
    {
        this.SetAttribute("Id", $"value-id-{id}");
    }
}

public class SignedDataObjectProperties : XmlElement
{
    /// <summary>
    /// The suffixes -1 and -2 match the Reference Ids r-id-{id}-1 and r-id-{id}-2 in SignedInfo, so
    /// the first DataObjectFormat describes the PDF and the second describes the JSON.
    /// </summary>
    public SignedDataObjectProperties(XmlDocument doc, string id, string pdfMimeType, string jsonMimeType)
        : base(Constants.XadesNamespacePrefix, "SignedDataObjectProperties", Constants.XadesNamespaceUri, doc)
    {
        this.AppendChild(new DataObjectFormat(doc, $"{id}-1", pdfMimeType));
        this.AppendChild(new DataObjectFormat(doc, $"{id}-2", jsonMimeType));
    }
}

public class SignedInfo : XmlElement
{
    public SignatureMethod SignatureMethod { get; }

    /// <summary>
    /// fileName is a base name that gets ".pdf" and ".json" appended, so "report" yields the URIs
    /// report.pdf and report.json.
    /// </summary>
    public SignedInfo(XmlDocument doc, string id, string fileName, string pdfDigest, string jsonDigest, string propertiesDigest)
        : base(Constants.DsNamespacePrefix, "SignedInfo", Constants.DsigNamespaceUrl, doc)
    {
        this.AppendChild(new CanonicalizationMethod(doc));

        this.SignatureMethod = new SignatureMethod(doc);
        this.AppendChild(this.SignatureMethod);

        // File reference.
        Reference fileReference = new Reference(doc);
        fileReference.SetAttribute("Id", $"r-id-{id}-1");
        fileReference.SetAttribute("URI", fileName + ".pdf");
        fileReference.AppendChild(new DigestMethod(doc));
        fileReference.AppendChild(new DigestValue(doc, pdfDigest));
        this.AppendChild(fileReference);

        // JSON reference.
        Reference jsonReference = new Reference(doc);
        jsonReference.SetAttribute("Id", $"r-id-{id}-2");
        jsonReference.SetAttribute("URI", fileName + ".json");
        jsonReference.AppendChild(new DigestMethod(doc));
        jsonReference.AppendChild(new DigestValue(doc, jsonDigest));
        this.AppendChild(jsonReference);

        // Signed properties reference.
        Reference propertiesReference = new Reference(doc);
        // Type marks this reference as pointing at SignedProperties, whose Id is "xades-id-{id}".
        // Unlike the two file references, it carries a Transforms element with exclusive
        // canonicalization before its digest.
        propertiesReference.SetAttribute("Type", Constants.SignedPropertiesNamespaceUri);
        propertiesReference.SetAttribute("URI", $"#xades-id-{id}");
        propertiesReference.AppendChild(new Transforms(doc));
        propertiesReference.AppendChild(new DigestMethod(doc));
        propertiesReference.AppendChild(new DigestValue(doc, propertiesDigest));
        this.AppendChild(propertiesReference);
    }
}

public class SignedProperties : XmlElement
{
    public SignedProperties(XmlDocument doc, string id, string digest, string issuer, string pdfMimeType, string jsonMimeType)
        : base(Constants.XadesNamespacePrefix, "SignedProperties", Constants.XadesNamespaceUri, doc)
    {
        // SignedInfo's third Reference addresses this Id, so both constructors must receive the
        // same id or that reference will not resolve.
        this.SetAttribute("Id", $"xades-id-{id}");

        this.AppendChild(new SignedSignatureProperties(doc, digest, issuer));
        this.AppendChild(new SignedDataObjectProperties(doc, id, pdfMimeType, jsonMimeType));
    }
}

public class SignedSignatureProperties : XmlElement
{
    public SignedSignatureProperties(XmlDocument doc, string digest, string issuer)
        : base(Constants.XadesNamespacePrefix, "SignedSignatureProperties", Constants.XadesNamespaceUri, doc)
    {
        this.AppendChild(new SigningTime(doc));
        this.AppendChild(new SigningCertificateV2(doc, digest, issuer));
    }
}

public class SigningCertificateV2 : XmlElement
{
    public SigningCertificateV2(XmlDocument doc, string digest, string issuer)
        : base(Constants.XadesNamespacePrefix, "SigningCertificateV2", Constants.XadesNamespaceUri, doc)
    {
        this.AppendChild(new Cert(doc, digest, issuer));
    }
}

public class SigningTime : XmlElement
{
    public SigningTime(XmlDocument doc) : base(Constants.XadesNamespacePrefix, "SigningTime", Constants.XadesNamespaceUri, doc)
    {
        // Reads the clock at construction, so the recorded time is when this element is built,
        // formatted from UTC with TimestampFormat.
        this.InnerText = DateTime.UtcNow.ToString(Constants.TimestampFormat);
    }
}

public class Transform : XmlElement
{
    public Transform(XmlDocument doc) : base(Constants.DsNamespacePrefix, "Transform", Constants.DsigNamespaceUrl, doc)
    {
        this.SetAttribute(Constants.AlgorithmAttribute, Constants.DsigExcC14NTransformUrl);
    }
}

public class Transforms : XmlElement
{
    public Transforms(XmlDocument doc) : base(Constants.DsNamespacePrefix, "Transforms", Constants.DsigNamespaceUrl, doc)
    {
        this.AppendChild(new Transform(doc));
    }
}

public class X509Certificate : XmlElement
{
    public X509Certificate(XmlDocument doc, string cert) : base(Constants.DsNamespacePrefix, "X509Certificate", Constants.DsigNamespaceUrl, doc)
    {
        this.InnerText = cert;
    }
}

public class X509Data : XmlElement
{
    public X509Data(XmlDocument doc, List<string> certChain) : base(Constants.DsNamespacePrefix, "X509Data", Constants.DsigNamespaceUrl, doc)
    {
        // A null chain yields an empty X509Data. Otherwise each string becomes one
        // X509Certificate, in list order, with its text copied as given.
        if (certChain != null)
        {
            foreach (string cert in certChain)
            {
                this.AppendChild(new X509Certificate(doc, cert));
            }
        }
    }
}
