/*
 * Signs with a real SigningManager and checks the XAdES XML it returns. The document and JSON
 * references carry the given digest strings unchanged. The SignedProperties reference holds the
 * SHA-512 digest of that element's exclusive canonical form. SignatureValue is an RSA-PSS SHA-512
 * signature over canonical SignedInfo that verifies with the embedded certificate. A second test
 * checks that a wrong PIN leads to a retry request and then cancellation.
 */
using System;
using System.Security.Cryptography;
using System.Security.Cryptography.Xml;
using System.Xml;
using Org.BouncyCastle.Crypto.Digests;
using Org.BouncyCastle.Crypto.Engines;
using Org.BouncyCastle.Crypto.Signers;
using Org.BouncyCastle.X509;
using Xunit;
using Yubico.YubiKey;

namespace HardwareTokenHandler.Tests
{
    // Runs against the virtual YubiKey of stubs/yubikey.py (PIN 123456) through pcscd.
    public class SigningTests
    {
        private const string Pin = "123456";

        private static IYubiKeyDevice FindYubiKey()
        {
            // The test fails unless exactly one key is connected.
            Assert.Equal(YubiKeyConnectionState.One, YubiKeyManager.GetYubiKey(out IYubiKeyDevice device));
            return device;
        }

        /// <summary>
        /// Always answers the PIN request with the correct PIN and returns true for every request,
        /// so signing never cancels.
        /// </summary>
        private static bool RightPin(KeyEntryData keyEntryData)
        {
            if (keyEntryData.Request == KeyEntryRequest.VerifyPivPin)
            {
                keyEntryData.SubmitValue(System.Text.Encoding.UTF8.GetBytes(Pin));
            }
            return true;
        }

        /// <summary>
        /// Parses the node's OuterXml into a new document so that the exclusive C14N transform
        /// serializes only that subtree.
        /// </summary>
        private static byte[] Canonical(XmlNode node)
        {
            var doc = new XmlDocument();
            doc.LoadXml(node.OuterXml);
            var transform = new XmlDsigExcC14NTransform();
            transform.LoadInput(doc);
            return ((System.IO.MemoryStream)transform.GetOutput(typeof(System.IO.Stream))).ToArray();
        }

        [Fact]
        public void SignGivesVerifiableXadesSignature()
        {
            string xml = new SigningManager(FindYubiKey(), null, RightPin).Sign("6f1c", "Contract 7", "cGRm", "anNvbg==");

            var document = new XmlDocument();
            document.LoadXml(xml);
            var ns = new XmlNamespaceManager(document.NameTable);
            ns.AddNamespace("ds", Constants.DsigNamespaceUrl);
            ns.AddNamespace("xades", Constants.XadesNamespaceUri);
            // The digest strings passed to Sign are expected verbatim, under URIs made from the
            // file name plus ".pdf" or ".json".
            Assert.Equal("cGRm", document.SelectSingleNode("//ds:Reference[@URI='Contract 7.pdf']/ds:DigestValue", ns).InnerText);
            Assert.Equal("anNvbg==", document.SelectSingleNode("//ds:Reference[@URI='Contract 7.json']/ds:DigestValue", ns).InnerText);

            byte[] propertiesDigest = SHA512.Create().ComputeHash(Canonical(document.SelectSingleNode("//xades:SignedProperties", ns)));
            // The properties reference is "#xades-id-" followed by the guid passed to Sign, so
            // "6f1c" gives "#xades-id-6f1c".
            Assert.Equal(Convert.ToBase64String(propertiesDigest), document.SelectSingleNode("//ds:Reference[@URI='#xades-id-6f1c']/ds:DigestValue", ns).InnerText);

            var certificate = new X509CertificateParser().ReadCertificate(Convert.FromBase64String(document.SelectSingleNode("//ds:X509Certificate", ns).InnerText));
            // A salt length of 64 bytes matches the 64-byte SHA-512 output; verification fails if
            // the signer used any other salt length.
            var verifier = new PssSigner(new RsaEngine(), new Sha512Digest(), 64);
            verifier.Init(false, certificate.GetPublicKey());
            // The signature covers the canonical bytes of SignedInfo, not the document itself.
            byte[] signedInfo = Canonical(document.SelectSingleNode("//ds:SignedInfo", ns));
            verifier.BlockUpdate(signedInfo, 0, signedInfo.Length);
            Assert.True(verifier.VerifySignature(Convert.FromBase64String(document.SelectSingleNode("//ds:SignatureValue", ns).InnerText)));
        }

        [Fact]
        public void WrongPinAsksAgainThenCancels()
        {
            bool retried = false;
            var signingManager = new SigningManager(FindYubiKey(), null, keyEntryData =>
            {
                if (keyEntryData.Request != KeyEntryRequest.VerifyPivPin)
                {
                    return true;
                }
                if (keyEntryData.IsRetry)
                {
                    retried = true;
                    return false;
                }
                // The first attempt sends a wrong PIN, so the library calls back with IsRetry set.
                keyEntryData.SubmitValue(System.Text.Encoding.UTF8.GetBytes("654321"));
                return true;
            });

            // Returning false on the retry makes Sign throw OperationCanceledException instead of
            // returning XML.
            Assert.Throws<OperationCanceledException>(() => signingManager.Sign("6f1c", "Contract 7", "cGRm", "anNvbg=="));
            Assert.True(retried);
            // Signing again with the right PIN shows that the single wrong attempt left the key
            // usable.
            new SigningManager(FindYubiKey(), null, RightPin).Sign("6f1c", "Contract 7", "cGRm", "anNvbg==");
        }
    }
}
