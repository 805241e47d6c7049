/*
 * Signs a small UBL invoice either through ERacun.SignERacun, which finds the certificate by
 * serial number, or through XaDESsign.SignCustom, which takes the certificate directly. It then
 * verifies the enveloped signature and checks the XAdES signed properties against the test
 * certificate. Tampering first with the signing time and then with the amount shows that both are
 * covered. xUnit builds a new instance for each test, so the constructor and Dispose bracket every
 * test.
 */
using System;
using System.Globalization;
using System.Numerics;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography.Xml;
using System.Xml;
using Xunit;

namespace ERacunLib.Tests
{
    // Each test puts a certificate of its own, with its private key, into the
    // current user's personal store, where ERacun.SignERacun looks, and removes it again.
    public class ERacunTests : IDisposable
    {
        /// <summary>
        /// A minimal UBL invoice; the test later edits PayableAmount to show that the signature
        /// covers the invoice body.
        /// </summary>
        const string Invoice = "<Invoice xmlns=\"urn:oasis:names:specification:ubl:schema:xsd:Invoice-2\"><ID>R-1/1/1</ID><PayableAmount>125.00</PayableAmount></Invoice>";

        readonly X509Certificate2 _certificate;

        public ERacunTests()
        {
            using (RSA key = RSA.Create(2048))
            {
                CertificateRequest request = new CertificateRequest("CN=ERacunLib test", key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
                // Validity runs from a day before now to a day after, so the certificate is
                // current while the test runs.
                _certificate = request.CreateSelfSigned(DateTimeOffset.Now.AddDays(-1), DateTimeOffset.Now.AddDays(1));
            }
            using (X509Store store = new X509Store(StoreName.My, StoreLocation.CurrentUser))
            {
                store.Open(OpenFlags.ReadWrite);
                store.Add(_certificate);
            }
        }

        public void Dispose()
        {
            using (X509Store store = new X509Store(StoreName.My, StoreLocation.CurrentUser))
            {
                store.Open(OpenFlags.ReadWrite);
                store.Remove(_certificate);
            }
            _certificate.Dispose();
        }

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void Sign_AppendsXadesSignatureThatCoversInvoiceAndSignedProperties(bool custom)
        {
            string signedxml;
            if (custom)
                signedxml = XaDESsign.SignCustom(Invoice, _certificate, "");
            else
                ERacun.SignERacun(Invoice, out signedxml, _certificate.SerialNumber);

            XmlDocument doc = new XmlDocument();
            // Keeps whitespace exactly as signed, so the recomputed reference digests match the
            // ones stored in the signature.
            doc.PreserveWhitespace = true;
            doc.LoadXml(signedxml);
            XmlNamespaceManager ns = new XmlNamespaceManager(doc.NameTable);
            ns.AddNamespace("ds", SignedXml.XmlDsigNamespaceUrl);
            ns.AddNamespace("xds", "http://uri.etsi.org/01903/v1.1.1#");
            ns.AddNamespace("inv", "urn:oasis:names:specification:ubl:schema:xsd:Invoice-2");

            XmlElement signature = (XmlElement)doc.SelectSingleNode("/inv:Invoice/ds:Signature", ns);
            Assert.True(CheckSignature(doc, signature));

            XmlNode properties = signature.SelectSingleNode("ds:Object/xds:QualifyingProperties/xds:SignedProperties/xds:SignedSignatureProperties", ns);
            XmlNode signingTime = properties.SelectSingleNode("xds:SigningTime", ns);
            // SigningTime must read as UTC and lie between one minute ago and now.
            Assert.InRange(XmlConvert.ToDateTime(signingTime.InnerText, XmlDateTimeSerializationMode.Utc), DateTime.UtcNow.AddMinutes(-1), DateTime.UtcNow);
            XmlNode cert = properties.SelectSingleNode("xds:SigningCertificate/xds:Cert", ns);
            // The custom signer digests the certificate with SHA-256, and the default path uses
            // SHA-1.
            Assert.Equal(custom ? SignedXml.XmlDsigSHA256Url : SignedXml.XmlDsigSHA1Url, cert.SelectSingleNode("xds:CertDigest/xds:DigestMethod/@Algorithm", ns).Value);
            Assert.Equal(Convert.ToBase64String(custom ? SHA256.HashData(_certificate.RawData) : SHA1.HashData(_certificate.RawData)), cert.SelectSingleNode("xds:CertDigest/xds:DigestValue", ns).InnerText);
            // SerialNumber is big-endian hex while X509SerialNumber is decimal; the leading 0
            // stops BigInteger from reading a high first digit as a sign, so "80" would give -128
            // but "080" gives 128.
            Assert.Equal(BigInteger.Parse("0" + _certificate.SerialNumber, NumberStyles.HexNumber).ToString(), cert.SelectSingleNode("xds:IssuerSerial/ds:X509SerialNumber", ns).InnerText);

            // Changing SigningTime must break verification, which proves SignedProperties is
            // referenced; the value is restored so the next check tests only the amount.
            string time = signingTime.InnerText;
            signingTime.InnerText = "2000-01-01T00:00:00.000Z";
            Assert.False(CheckSignature(doc, signature));
            signingTime.InnerText = time;

            doc.SelectSingleNode("/inv:Invoice/inv:PayableAmount", ns).InnerText = "1.00";
            Assert.False(CheckSignature(doc, signature));
        }

        [Fact]
        public void SignERacun_UnknownSerialGivesEmptyAndMalformedXmlGivesError()
        {
            string signedxml;
            // A random 16-byte serial is not expected to match any stored certificate, and
            // SignERacun then yields an empty string instead of throwing.
            ERacun.SignERacun(Invoice, out signedxml, Convert.ToHexString(RandomNumberGenerator.GetBytes(16)));
            Assert.Equal("", signedxml);

            // Truncated XML makes SignERacun report the failure as text starting with ERROR:.
            ERacun.SignERacun("<Invoice><ID>", out signedxml, _certificate.SerialNumber);
            Assert.StartsWith("ERROR:", signedxml);
        }

        static bool CheckSignature(XmlDocument doc, XmlElement signature)
        {
            // CheckSignature without arguments takes the key from the signature's KeyInfo and
            // fails on any reference digest mismatch.
            SignedXml signedXml = new SignedXml(doc);
            signedXml.LoadXml(signature);
            return signedXml.CheckSignature();
        }
    }
}
