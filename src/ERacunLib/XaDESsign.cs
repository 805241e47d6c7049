/*
 * Produces an enveloped XAdES-style XML signature and returns the signed document as a string.
 * Each signing method parses the input, builds a QualifyingProperties tree holding the signing
 * time and the signer certificate's digest, issuer and serial number, and wraps it in a
 * DataObject. Two references are then added: the whole document and the SignedProperties element.
 * The computed Signature element is appended to the root element. XAdESSignedXml exists so that
 * the "#SignedProperties" reference can be resolved inside that object, which is never inserted
 * into the document itself. Sign digests the certificate with SHA-1, and SignCustom digests it
 * with SHA-256.
 */
using System;
using System.Collections.Generic;
using System.Numerics;
using System.Security.Cryptography.X509Certificates;
using System.Xml;
using System.Security.Cryptography;
using System.Security.Cryptography.Xml;

namespace ERacunLib
{
    internal static class XaDESsign
    {
        /// <summary>
        /// Extends SignedXml so that Id lookups also search added data objects and the KeyInfo.
        /// </summary>
        internal sealed class XAdESSignedXml : SignedXml
        {
            /// <summary>
            /// Used as the Type of the reference that covers the SignedProperties element.
            /// </summary>
            public const string XadesSignaturePropertiesNamespace = "http://uri.etsi.org/01903/v1.1.1#SignedProperties";

            /// <summary>
            /// Filled only by the AddObject below and searched by GetIdElement.
            /// </summary>
            private readonly List<DataObject> _dataObjects = new List<DataObject>();

            public XAdESSignedXml(XmlDocument document) : base(document)
            {
            }

            /// <summary>
            /// Resolves an Id in order: the document through the base lookup, then each added data
            /// object depth-first, then the KeyInfo XML. For example, "SignedProperties" is not
            /// found by the base lookup because that element was created but never appended to the
            /// document, so it is found in the first data object. A null or empty id returns null.
            /// </summary>
            public override XmlElement GetIdElement(XmlDocument doc, string id)
            {
                if (string.IsNullOrEmpty(id)) return null;

                // Check if the reference corresponds to the signed info part
                var idElem = base.GetIdElement(doc, id);
                // The first match wins, so a document element with the same Id shadows one inside
                // a data object.
                if (idElem != null) return idElem;

                foreach (var dataObject in _dataObjects)
                {
                    var element = findNodeWithAttributeValueIn(dataObject.Data, "Id", id);
                    if (element != null) return element;
                }

                // Checks is the reference corresponds to the KeyInfo.
                if (KeyInfo != null)
                {
                    // SelectNodes(".") wraps the single KeyInfo element in a node list so that the
                    // list overload can search it.
                    var element = findNodeWithAttributeValueIn(KeyInfo.GetXml().SelectNodes("."), "Id", id);
                    if (element != null) return element;
                }
                return null;
            }

            /// <summary>
            /// Add the XAdES defined object to the signature.
            /// </summary>
            /// <param name="dataObject">Data object to add to the signature.</param>
            public new void AddObject(DataObject dataObject)
            {
                base.AddObject(dataObject);
                _dataObjects.Add(dataObject);
            }

            /// <summary>
            /// Depth-first pre-order search over the list that returns the first element whose
            /// attribute equals the value exactly and case-sensitively. An empty list returns null.
            /// </summary>
            public XmlElement findNodeWithAttributeValueIn(XmlNodeList nodeList, string attributeName, string value)
            {
                if (nodeList.Count == 0) return null;
                foreach (XmlNode node in nodeList)
                {

                    var result = findNodeWithAttributeValueIn(node, attributeName, value);
                    if (result != null) return result;

                }
                return null;
            }

            /// <summary>
            /// The node itself is checked before its children, so the outermost matching element is
            /// returned.
            /// </summary>
            private XmlElement findNodeWithAttributeValueIn(XmlNode node, string attributeName, string value)
            {
                var nodeValue = getAttributeValueInNodeOrNull(node, attributeName);

                if (nodeValue != null && nodeValue.Equals(value))
                    return (XmlElement)node;
                else
                    return findNodeWithAttributeValueIn(node.ChildNodes, attributeName, value);
            }

            /// <summary>
            /// Nodes without an attribute collection, such as text nodes, give null here and fall
            /// through to the child search.
            /// </summary>
            private string getAttributeValueInNodeOrNull(XmlNode node, string attributeName)
            {
                if (node.Attributes != null)
                {
                    var attr = node.Attributes[attributeName];
                    if (attr != null)
                        return attr.Value;
                }
                return null;
            }
        }

        public static string Sign(string xml, X509Certificate2 certificate)
        {
            XmlDocument xmlDoc = new XmlDocument();
            // Whitespace is kept as loaded so that the document digest matches the text that is
            // returned.
            xmlDoc.PreserveWhitespace = true;
            xmlDoc.LoadXml(xml);

            XAdESSignedXml signedXml = new XAdESSignedXml(xmlDoc);
            signedXml.Signature.Id = "";

            XmlElement SignedPropertiesXml, QualifyingPropertiesXml;

            string xadesns = "http://uri.etsi.org/01903/v1.1.1#";
            QualifyingPropertiesXml = xmlDoc.CreateElement("xds", "QualifyingProperties", xadesns);
            SignedPropertiesXml = xmlDoc.CreateElement("xds", "SignedProperties", xadesns);          
            // This Id is what reference2 ("#SignedProperties") and GetIdElement resolve, so both
            // must change together.
            SignedPropertiesXml.SetAttribute("Id", "SignedProperties");

            XmlElement SignedSignaturePropertiesXml = xmlDoc.CreateElement("xds", "SignedSignatureProperties", xadesns);

            XmlElement SigningTimeXml = xmlDoc.CreateElement("xds", "SigningTime", xadesns);
            // UTC time with milliseconds and a literal Z suffix, using a fixed format string.
            SigningTimeXml.InnerText = DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ss.fffZ");
            SignedSignaturePropertiesXml.AppendChild(SigningTimeXml);

            XmlElement SigningCertificateXml = xmlDoc.CreateElement("xds", "SigningCertificate", xadesns);
            XmlElement CertXml = xmlDoc.CreateElement("xds", "Cert", xadesns);
            XmlElement CertDigestXml = xmlDoc.CreateElement("xds", "CertDigest", xadesns);

            SHA1 sha1 = new SHA1CryptoServiceProvider();
            // Digest over the DER-encoded certificate, written in Base64 into DigestValue with the
            // SHA-1 algorithm URI set on DigestMethod.
            byte[] hash = sha1.ComputeHash(certificate.RawData);

            XmlElement DigestMethodXml = xmlDoc.CreateElement("xds", "DigestMethod", xadesns);
            DigestMethodXml.SetAttribute("Algorithm", "http://www.w3.org/2000/09/xmldsig#sha1");

            XmlElement DigestValueXml = xmlDoc.CreateElement("xds", "DigestValue", xadesns);
            DigestValueXml.InnerText = Convert.ToBase64String(hash);

            CertDigestXml.AppendChild(DigestMethodXml);
            CertDigestXml.AppendChild(DigestValueXml);
            CertXml.AppendChild(CertDigestXml);

            XmlElement IssuerSerialXml = xmlDoc.CreateElement("xds", "IssuerSerial", xadesns);

            // The issuer name and serial number use the XML-DSig namespace although they are
            // nested inside XAdES elements.
            XmlElement X509IssuerNameXml = xmlDoc.CreateElement("ds", "X509IssuerName", "http://www.w3.org/2000/09/xmldsig#");

            X509IssuerNameXml.InnerText = certificate.IssuerName.Name;

            XmlElement X509SerialNumberXml = xmlDoc.CreateElement("ds", "X509SerialNumber", "http://www.w3.org/2000/09/xmldsig#");
            // GetSerialNumber returns the bytes in little-endian order, and the unsigned flag
            // prevents a set high bit from producing a negative value. For example, the bytes 01
            // 80 give 32769 instead of -32767.
            X509SerialNumberXml.InnerText = new BigInteger(certificate.GetSerialNumber(), true).ToString();

            IssuerSerialXml.AppendChild(X509IssuerNameXml);
            IssuerSerialXml.AppendChild(X509SerialNumberXml);
            CertXml.AppendChild(IssuerSerialXml);

            SigningCertificateXml.AppendChild(CertXml);
            SignedSignaturePropertiesXml.AppendChild(SigningCertificateXml);

            SignedPropertiesXml.AppendChild(SignedSignaturePropertiesXml);
            QualifyingPropertiesXml.AppendChild(SignedPropertiesXml);

            DataObject dataObject = new DataObject();
            // DataObject.Data takes a node list, and SelectNodes(".") gives a list holding only
            // the QualifyingProperties element.
            dataObject.Data = QualifyingPropertiesXml.SelectNodes(".");

            // Called through the XAdESSignedXml variable so the object is recorded for the Id
            // lookup of "#SignedProperties".
            signedXml.AddObject(dataObject);

            // The signature is computed with the certificate's private key, so the certificate
            // must carry one that can be accessed.
            signedXml.SigningKey = certificate.PrivateKey;

#pragma warning disable 618
            // KeyInfo embeds only the signer certificate and not its chain.
            KeyInfo keyInfo = new KeyInfo();
            keyInfo.AddClause(new KeyInfoX509Data(certificate, X509IncludeOption.EndCertOnly));
            signedXml.KeyInfo = keyInfo;

            // Create a reference to be signed
            Reference reference1 = new Reference();
            // An empty Uri refers to the whole containing document. The enveloped transform
            // excludes the Signature element, so appending it after signing leaves this digest
            // valid. Exclusive canonicalization is applied after that.
            reference1.Type = "";
            reference1.Uri = "";

            // Add an enveloped transformation to the reference.
            reference1.AddTransform(new XmlDsigEnvelopedSignatureTransform());
            reference1.AddTransform(new XmlDsigExcC14NTransform());
            signedXml.AddReference(reference1);

            // Reference the XAdES signed properties, so that the signature covers them too.
            Reference reference2 = new Reference("#SignedProperties");
            // Marks this reference as pointing at XAdES signed properties, so the signing time and
            // certificate digest are covered by the signature.
            reference2.Type = XAdESSignedXml.XadesSignaturePropertiesNamespace;
            reference2.AddTransform(new XmlDsigExcC14NTransform());
            signedXml.AddReference(reference2);

            #pragma warning restore 618

            // Compute the signature.
            signedXml.ComputeSignature();

            // Get the XML representation of the signature and save it to an XmlElement object.
            XmlElement xmlDigitalSignature = signedXml.GetXml();
            // Append the element to the XML document.
            xmlDoc.DocumentElement.AppendChild(xmlDoc.ImportNode(xmlDigitalSignature, true));

            bool isGood = signedXml.CheckSignature();

            // The returned text is the input document with the Signature appended as the last
            // child of its root element.
            return xmlDoc.OuterXml;
        }

        /// <summary>
        /// Builds the same structure as Sign. The certificate digest in SigningCertificate uses
        /// SHA-256 instead of SHA-1.
        /// </summary>
        public static string SignCustom(string xml, X509Certificate2 certificate, string signaturePos)
        {
            XmlDocument xmlDoc = new XmlDocument();
            xmlDoc.PreserveWhitespace = true;
            xmlDoc.LoadXml(xml);

            XAdESSignedXml signedXml = new XAdESSignedXml(xmlDoc);
            signedXml.Signature.Id = "";

            XmlElement SignedPropertiesXml, QualifyingPropertiesXml;

            string xadesns = "http://uri.etsi.org/01903/v1.1.1#";
            

            QualifyingPropertiesXml = xmlDoc.CreateElement("xds", "QualifyingProperties", xadesns);
            SignedPropertiesXml = xmlDoc.CreateElement("xds", "SignedProperties", xadesns);
            SignedPropertiesXml.SetAttribute("Id", "SignedProperties");
          
            XmlElement SignedSignaturePropertiesXml = xmlDoc.CreateElement("xds", "SignedSignatureProperties", xadesns);

            XmlElement SigningTimeXml = xmlDoc.CreateElement("xds", "SigningTime", xadesns);
            SigningTimeXml.InnerText = DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ss.fffZ");
            SignedSignaturePropertiesXml.AppendChild(SigningTimeXml);

            XmlElement SigningCertificateXml = xmlDoc.CreateElement("xds", "SigningCertificate", xadesns);
            XmlElement CertXml = xmlDoc.CreateElement("xds", "Cert", xadesns);
            XmlElement CertDigestXml = xmlDoc.CreateElement("xds", "CertDigest", xadesns);

            SHA256 sha256 = new SHA256CryptoServiceProvider();
            // SHA-256 over the certificate's raw DER bytes. The Algorithm URI on the next
            // DigestMethod must name the same hash.
            byte[] hash = sha256.ComputeHash(certificate.RawData);

            XmlElement DigestMethodXml = xmlDoc.CreateElement("xds", "DigestMethod", xadesns);
            DigestMethodXml.SetAttribute("Algorithm", "http://www.w3.org/2001/04/xmlenc#sha256");

            XmlElement DigestValueXml = xmlDoc.CreateElement("xds", "DigestValue", xadesns);
            DigestValueXml.InnerText = Convert.ToBase64String(hash);

            CertDigestXml.AppendChild(DigestMethodXml);
            CertDigestXml.AppendChild(DigestValueXml);
            CertXml.AppendChild(CertDigestXml);

            XmlElement IssuerSerialXml = xmlDoc.CreateElement("xds", "IssuerSerial", xadesns);

            XmlElement X509IssuerNameXml = xmlDoc.CreateElement("ds", "X509IssuerName", "http://www.w3.org/2000/09/xmldsig#");

            X509IssuerNameXml.InnerText = certificate.IssuerName.Name;

            XmlElement X509SerialNumberXml = xmlDoc.CreateElement("ds", "X509SerialNumber", "http://www.w3.org/2000/09/xmldsig#");
            // Same little-endian, unsigned conversion to decimal text as in Sign.
            X509SerialNumberXml.InnerText = new BigInteger(certificate.GetSerialNumber(), true).ToString();

            IssuerSerialXml.AppendChild(X509IssuerNameXml);
            IssuerSerialXml.AppendChild(X509SerialNumberXml);
            CertXml.AppendChild(IssuerSerialXml);

            SigningCertificateXml.AppendChild(CertXml);
            SignedSignaturePropertiesXml.AppendChild(SigningCertificateXml);

            SignedPropertiesXml.AppendChild(SignedSignaturePropertiesXml);
            QualifyingPropertiesXml.AppendChild(SignedPropertiesXml);

            DataObject dataObject = new DataObject();
            dataObject.Data = QualifyingPropertiesXml.SelectNodes(".");
            
            // Must go through the XAdESSignedXml variable so that GetIdElement can find
            // "SignedProperties" during ComputeSignature.
            signedXml.AddObject(dataObject);

            signedXml.SigningKey = certificate.PrivateKey;

#pragma warning disable 618
            KeyInfo keyInfo = new KeyInfo();
            keyInfo.AddClause(new KeyInfoX509Data(certificate, X509IncludeOption.EndCertOnly));
            signedXml.KeyInfo = keyInfo;

            // Create a reference to be signed
            Reference reference = new Reference();
            reference.Type = "";
            // An empty Uri covers the whole document, minus the Signature through the enveloped
            // transform, so the later append does not change this digest.
            reference.Uri = "";

            // Add an enveloped transformation to the reference.
            reference.AddTransform(new XmlDsigEnvelopedSignatureTransform());
            reference.AddTransform(new XmlDsigExcC14NTransform());
            signedXml.AddReference(reference);

            // Reference the XAdES signed properties, so that the signature covers them too.
            Reference reference2 = new Reference("#SignedProperties");
            // The type URI and the "#SignedProperties" target must stay in line with the Id set on
            // SignedPropertiesXml above.
            reference2.Type = XAdESSignedXml.XadesSignaturePropertiesNamespace;
            reference2.AddTransform(new XmlDsigExcC14NTransform());
            signedXml.AddReference(reference2);

            #pragma warning restore 618

            // Compute the signature.
            signedXml.ComputeSignature();

            // Get the XML representation of the signature and save it to an XmlElement object.
            XmlElement xmlDigitalSignature = signedXml.GetXml();
            // Append the element to the XML document.
            xmlDoc.DocumentElement.AppendChild(xmlDoc.ImportNode(xmlDigitalSignature, true));

            bool isGood = signedXml.CheckSignature();

            // Returns the whole document, with whitespace preserved and the Signature element
            // appended under the root.
            return xmlDoc.OuterXml;
        }
  }
}
