/*
 * Builds an XAdES-style XML signature with the key in a YubiKey's PIV signing slot. The
 * constructor reads that slot's certificate once and classifies its public key as RSA or ECDsa.
 * Sign hashes the certificate, builds SignedProperties with a DER IssuerSerialV2 value, and takes
 * the SHA-512 digest of its exclusive canonical form. It places that digest and the caller's PDF
 * and JSON digests in a Signature element. ComputeSignature then canonicalizes SignedInfo and has
 * the device sign it, asking for the PIN or other keys through the supplied key collector.
 */
using System;
using System.Collections.Generic;
using System.Formats.Asn1;
using System.Numerics;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography.Xml;
using System.Xml;
using Yubico.YubiKey;
using Yubico.YubiKey.Cryptography;
using Yubico.YubiKey.Piv;
using HardwareTokenHandler.Xades.XmlElements;
using Signature = HardwareTokenHandler.Xades.XmlElements.Signature;

namespace HardwareTokenHandler
{
    public class SigningManager
    {
        /// <summary>
        /// Read from the signing slot in the constructor; it drives the algorithm choice, the
        /// certificate digest, the issuer and serial encoding, and the key sizes.
        /// </summary>
        private readonly X509Certificate2 _yubiKeyCertificate;
        /// <summary>
        /// Set once in the constructor; it selects both the SignatureMethod URI and the signing
        /// path in ComputeSignature.
        /// </summary>
        private readonly CertificateAlgorithm _certificateAlgorithm;

        private readonly IYubiKeyDevice _yubiKeyDevice;
        /// <summary>
        /// Handed to each signing PivSession so the SDK can obtain the PIN or keys when the
        /// operation needs them.
        /// </summary>
        private readonly Func<KeyEntryData, bool> _keyCollector;
        private readonly byte _slot;
        
        private const string PdfMimeType = "application/pdf";
        private const string JsonMimeType = "application/json";

        /// <summary>
        /// The device must be connected, because the constructor opens a PIV session to read the
        /// certificate; RSA is tested before ECDsa.
        /// </summary>
        public SigningManager(IYubiKeyDevice device, string certDigest, Func<KeyEntryData, bool> keyCollector)
        {
            _yubiKeyDevice = device;
            _keyCollector = keyCollector;
            _slot = (byte)PivSlot.Signing;            
            _yubiKeyCertificate = GetX509Certificate(device);

            if (_yubiKeyCertificate.GetRSAPublicKey() != null)
            {
                _certificateAlgorithm = CertificateAlgorithm.RSA;
            }
            else if (_yubiKeyCertificate.GetECDsaPublicKey() != null)
            {
                _certificateAlgorithm = CertificateAlgorithm.ECDsa;
            }
        }

        /// <summary>
        /// The order is required: SignedProperties is digested before Signature is built because
        /// that digest goes into SignedInfo, and SignatureValue is filled last because it covers
        /// SignedInfo. Returns the whole document text, declaration included.
        /// </summary>
        public string Sign(string guid, string name, string pdfDigest, string jsonDigest)
        {
            string signingCertDigest = string.Empty;
            var certChain = new List<string>();
            XmlDsigExcC14NTransform canonicalTransform = new XmlDsigExcC14NTransform();

            X509Certificate2Collection certCollection = new X509Certificate2Collection();
            // Importing one certificate's raw data gives a collection of just that certificate, so
            // certChain ends up with a single base64 entry.
            certCollection.Import(_yubiKeyCertificate.GetRawCertData());

            using (var sha = SHA512.Create())
            {
                // The SHA-512 hash of the DER certificate, in base64, is the signing-certificate
                // digest placed in the signed properties.
                signingCertDigest = Convert.ToBase64String(sha.ComputeHash(_yubiKeyCertificate.RawData));
            }

            foreach (X509Certificate2 c in certCollection)
            {
                certChain.Add(Convert.ToBase64String(c.RawData));
            }

            // SignedProperties is built in its own document so that it can be canonicalized and
            // digested on its own.
            XmlDocument xadesObject = new XmlDocument { PreserveWhitespace = false };
            SignedProperties signedProperties = new SignedProperties(xadesObject, guid, signingCertDigest, Convert.ToBase64String(GetEncodedIssuerSerialV2()), PdfMimeType, JsonMimeType);                                                                           
            xadesObject.AppendChild(signedProperties);

            canonicalTransform.LoadInput(xadesObject);
            // The exclusive canonical form of that standalone document, hashed with SHA-512,
            // becomes the reference digest for the signed properties.
            string signedPropertiesDigest = Convert.ToBase64String(canonicalTransform.GetDigestedOutput(SHA512.Create()));

            XmlDocument document = new XmlDocument { PreserveWhitespace = false };
            XmlDeclaration xmlDeclaration = document.CreateXmlDeclaration("1.0", "UTF-8", "no");
            document.AppendChild(xmlDeclaration);
            Signature signature = new Signature(document, guid, name, pdfDigest, jsonDigest, signedPropertiesDigest, certChain);
            // The element belongs to xadesObject, so it must be deep-imported before it can be
            // appended to the final document.
            var copyPropertiesElem = document.ImportNode(signedProperties, true);
            signature.Object.QualifyingProperties.AppendChild(copyPropertiesElem);
            document.AppendChild(signature);

            signature.SignatureValue.InnerText = ComputeSignature(signature);

            return document.OuterXml;
        }

        /// <summary>
        /// Sets the SignatureMethod Algorithm before canonicalizing because that attribute is part
        /// of the signed SignedInfo bytes.
        /// </summary>
        private string ComputeSignature(Signature signature)
        {
            XmlDocument doc = new XmlDocument { PreserveWhitespace = false };
            XmlDsigExcC14NTransform canonicalTransform = new XmlDsigExcC14NTransform();
            int keySizeECDsa = 0;

            switch (_certificateAlgorithm)
            {
                case CertificateAlgorithm.RSA:
                    // RSA keys always use PSS with MGF1 and SHA-512, whatever the key size.
                    signature.SignedInfo.SignatureMethod.SetAttribute(Constants.AlgorithmAttribute, Constants.DsigRSASHA512MGF1Url);
                    break;
                case CertificateAlgorithm.ECDsa:
                    keySizeECDsa = _yubiKeyCertificate.GetECDsaPublicKey().KeySize;
                    // The curve size picks the URI: 256 gives ECDSA-SHA256 and 384 gives
                    // ECDSA-SHA384.
                    switch (keySizeECDsa)
                    {
                        case 256:
                            signature.SignedInfo.SignatureMethod.SetAttribute(Constants.AlgorithmAttribute, Constants.DsigECDsaSHA256Url);
                            break;
                        case 384:
                            signature.SignedInfo.SignatureMethod.SetAttribute(Constants.AlgorithmAttribute, Constants.DsigECDsaSHA384Url);
                            break;
                    }
                    break;
            }

            // SignedInfo is reloaded into its own document so that the transform canonicalizes
            // only that subtree.
            doc.LoadXml(signature.SignedInfo.OuterXml);
            canonicalTransform.LoadInput(doc);

            using (var session = new PivSession(_yubiKeyDevice))
            {
                session.KeyCollector = _keyCollector;
                switch (_certificateAlgorithm)
                {
                    case CertificateAlgorithm.RSA:
                        byte[] signedInfoDigest = canonicalTransform.GetDigestedOutput(SHA512.Create());
                        int keySize = _yubiKeyCertificate.GetRSAPublicKey().KeySize;
                        // PIV RSA signing takes a block as long as the modulus, so the SHA-512
                        // digest is first PSS-encoded to the key size; a 2048-bit key gives a
                        // 256-byte block.
                        byte[] formattedDigest = RsaFormat.FormatPkcs1Pss(signedInfoDigest, RsaFormat.Sha512, keySize);
                        return Convert.ToBase64String(session.Sign(_slot, formattedDigest));
                    case CertificateAlgorithm.ECDsa:
                        HashAlgorithm hashAlgorithm = null;

                        switch (keySizeECDsa)
                        {
                            case 256:
                                hashAlgorithm = SHA256.Create();
                                break;
                            case 384:
                                hashAlgorithm = SHA384.Create();
                                break;
                        }

                        // ECDSA signs the digest directly, with the hash matched to the curve: 32
                        // bytes for 256 bits and 48 bytes for 384 bits.
                        byte[] message = canonicalTransform.GetDigestedOutput(hashAlgorithm);
                        return Convert.ToBase64String(session.Sign(_slot, message));
                }
            }

            return string.Empty;
        }

        /// <summary>
        /// A short-lived session is enough to read the certificate; _slot must already be set, as
        /// the constructor does before calling this.
        /// </summary>
        private X509Certificate2 GetX509Certificate(IYubiKeyDevice device)
        {
            using (var session = new PivSession(device))
            {
                return session.GetCertificate(_slot);
            }
        }

        /// <summary>
        /// DER-encodes SEQUENCE { SEQUENCE { [4] directoryName holding the issuer's raw Name },
        /// INTEGER serial }, the IssuerSerialV2 structure.
        /// </summary>
        private byte[] GetEncodedIssuerSerialV2()
        {
            var writer = new AsnWriter(AsnEncodingRules.DER);

            writer.PushSequence();
            writer.PushSequence();
            // Context-specific, constructed tag 4 is the directoryName choice of a general name,
            // and it wraps the issuer's DER-encoded Name.
            Asn1Tag directoryNameSet = new Asn1Tag(TagClass.ContextSpecific, 4, isConstructed: true);
            writer.PushSetOf(directoryNameSet);
            writer.WriteEncodedValue(_yubiKeyCertificate.IssuerName.RawData);
            writer.PopSetOf(directoryNameSet);
            writer.PopSequence();
            // GetSerialNumber returns little-endian bytes, the order the BigInteger byte-array
            // constructor expects.
            var serialNumber = new BigInteger(_yubiKeyCertificate.GetSerialNumber());
            writer.WriteInteger(serialNumber);
            writer.PopSequence();

            return writer.Encode();
        }
    }
}
