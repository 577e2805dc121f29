/*
 * Creates and checks GOST XML signatures in WS-Security form. Sign builds a ds:Signature whose
 * single Reference points by wsu:Id to one element, using the hash algorithm of the signing
 * certificate's key and exclusive canonicalization, with a KeyInfo that refers to a
 * BinarySecurityToken by its Id. Given a power-of-attorney id, it also adds an object linked to
 * that reference. VerifySign reads the token certificate and the signature from the first Security
 * header of an envelope nested in an outer Body, and checks the signature with that certificate's
 * key. Both methods resolve Ids through GetIdElement, which accepts exactly one match.
 */
using GostCryptography.Base;
using GostCryptography.Xml;
using System;
using System.Collections.Generic;
using System.Security;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography.Xml;
using System.Xml;
using GetIdElementDelegate = GostCryptography.Xml.GetIdElementDelegate;

namespace FssElnV2
{
    public class Signature
    {
        /// <summary>
        /// подписать
        /// </summary>
        [SecuritySafeCritical]
        public static XmlElement Sign(XmlElement xmlElement, X509Certificate2 certificateMy, string uri, string actor, string mchdId)
        {
            // GetIdElementHandler replaces the Id lookup, so #Id references resolve through wsu:Id
            // attributes.
            GostSignedXml signedXml = new GostSignedXml(xmlElement) { GetIdElementHandler = GetIdElement };
            signedXml.SetSigningCertificate(certificateMy);

            Reference reference = new Reference();
            reference.Uri = $"#{uri}";
            // The digest URI is derived from the certificate's key: the hash algorithm that key
            // creates supplies its name.
            reference.DigestMethod = GetDigestMethod(certificateMy);
            XmlDsigExcC14NTransform xmlDsigExcC14NTransform = new XmlDsigExcC14NTransform();
            reference.AddTransform(xmlDsigExcC14NTransform);

            if (!string.IsNullOrEmpty(mchdId))
            {
                // The fixed Id Reference_1 is the ReferenceId the authority entry points to, which
                // ties the power-of-attorney link to this reference.
                reference.Id = "Reference_1";

                DataObject dataObject = new DataObject();
                SignObject signObject = new SignObject
                {
                    Authorities = new Authorities
                    {
                        Authority = new List<Authority> { new Authority { ReferenceId = reference.Id, PowerOfAttorneyLink = new PowerOfAttorneyLink { Uuid = mchdId } } }
                    }
                };
                // Only the children of the serialized object element go into the ds:Object, which
                // is the authorities element; the object wrapper itself is dropped.
                dataObject.Data = (signObject.GetXml()).ChildNodes;
                signedXml.AddObject(dataObject);
            }

            signedXml.AddReference(reference);
            KeyInfo keyInfo = new KeyInfo();
            // KeyInfo carries wsse:SecurityTokenReference/wsse:Reference with URI=#actor, and the
            // caller gives its BinarySecurityToken that same actor as wsu:Id.
            XmlElement wsseReference = xmlElement.OwnerDocument.CreateElement("wsse", "Reference", Namespaces.NsWsse);
            wsseReference.SetAttribute("URI", $"#{actor}");

            XmlElement wsseSecurityTokenReference = xmlElement.OwnerDocument.CreateElement("wsse", "SecurityTokenReference", Namespaces.NsWsse);
            wsseSecurityTokenReference.AppendChild(wsseReference);

            // The outer wrapper only carries the reference: KeyInfo.LoadXml reads the wrapper's
            // child elements as KeyInfo clauses, so the SecurityTokenReference becomes the clause.
            XmlElement wsseSecurityTokenReference2 = xmlElement.OwnerDocument.CreateElement("wsse", "SecurityTokenReference2", Namespaces.NsWsse);
            wsseSecurityTokenReference2.AppendChild(wsseSecurityTokenReference);

            keyInfo.LoadXml(wsseSecurityTokenReference2);
            signedXml.KeyInfo = keyInfo;
            // SignedInfo uses the same exclusive C14N algorithm as the reference transform.
            signedXml.SignedInfo.CanonicalizationMethod = xmlDsigExcC14NTransform.Algorithm;
            signedXml.ComputeSignature();

            // The caller appends the returned ds:Signature into its own Security block.
            return signedXml.GetXml();
        }

        private static string GetDigestMethod(X509Certificate2 certificate)
        {
            // Both the key and the hash object are disposed; only the algorithm name is kept.
            using (GostAsymmetricAlgorithm key = (GostAsymmetricAlgorithm)X509CertificateHelper.GetPublicKeyAlgorithm(certificate))
            using (GostHashAlgorithm algorithm = key.CreateHashAlgorithm())
            {
                return algorithm.AlgorithmName;
            }
        }

        /// <summary>
        /// проверить подпись
        /// </summary>
        public static bool VerifySign(XmlDocument xmlDocument, bool chainValidation)
        {
            XmlNamespaceManager nsmgr = new XmlNamespaceManager(xmlDocument.NameTable);
            nsmgr.AddNamespace("SOAP-ENV", Namespaces.NsEnvelope);
            nsmgr.AddNamespace("wsse", Namespaces.NsWsse);

            // The path expects an envelope nested inside an outer Body. Only the first Security
            // header found is checked, together with its first token and signature.
            XmlNode soapEnvelopeHeaderSecurity = xmlDocument.SelectSingleNode("//SOAP-ENV:Body/SOAP-ENV:Envelope/SOAP-ENV:Header/wsse:Security", nsmgr);
            if (soapEnvelopeHeaderSecurity == null)
                throw new Exception("Отсутствует элемент 'Security'.");

            XmlNode binarySecurityToken = soapEnvelopeHeaderSecurity.SelectSingleNode("./wsse:BinarySecurityToken", nsmgr);
            if (binarySecurityToken == null)
                throw new Exception("Отсутствует элемент 'BinarySecurityToken'.");

            nsmgr.AddNamespace("ds", Namespaces.NsdDs);
            XmlElement signature = soapEnvelopeHeaderSecurity.SelectSingleNode("./ds:Signature", nsmgr) as XmlElement;
            if (signature == null)
                throw new Exception("Отсутствует элемент 'Signature'.");

            XmlElement soapEnvelopeBody = xmlDocument.SelectSingleNode("//SOAP-ENV:Body/SOAP-ENV:Envelope/SOAP-ENV:Body", nsmgr) as XmlElement;
            if (soapEnvelopeBody == null)
                throw new Exception("Отсутствует элемент 'Body'.");

            // The token's base64 text is decoded as the signer certificate, so the signature is
            // checked against this embedded certificate's key.
            X509Certificate2 cert = new X509Certificate2(Convert.FromBase64String(binarySecurityToken.InnerText));

            GostSignedXml signedXml = new GostSignedXml(soapEnvelopeBody) { GetIdElementHandler = GetIdElement };
            signedXml.LoadXml(signature);
            // Chain building runs only when chainValidation is set. A failed chain throws, while a
            // bad signature returns false.
            if (chainValidation && !cert.Verify())
                throw new Exception("Цепочка не прошла проверку");
            return signedXml.CheckSignature(X509CertificateHelper.GetPublicKeyAlgorithm(cert));
        }

        private static XmlElement GetIdElement(XmlDocument document, string idValue)
        {
            // idValue is spliced into an XPath string literal delimited by apostrophes, so an Id
            // that contains one is refused with null before the query is built.
            if (idValue != null && idValue.IndexOf('\'') >= 0)
                return null;
            XmlNamespaceManager nsmgr = new XmlNamespaceManager(new NameTable());
            nsmgr.AddNamespace("wsu", Namespaces.NsWsu);
            XmlNodeList xIds = document.SelectNodes("//*[@wsu:Id='" + idValue + "' or @wsu:ID='" + idValue + "' or @wsu:ID='" + idValue + "']", nsmgr);
            // Zero matches and several matches both return null, so an Id must be unique in the
            // document. For example, ELN_900 on one row resolves, but on two rows it does not.
            if (xIds.Count != 1)
                return null;
            return (XmlElement)xIds.Item(0);
        }
    }

    /// <summary>
    /// The same wsu:Id lookup as Signature.GetIdElement, provided as an override on the standard
    /// SignedXml class.
    /// </summary>
    public class SignedXmlEx : SignedXml
    {
        public SignedXmlEx(XmlElement xmlElement) : base(xmlElement) { }

        public override XmlElement GetIdElement(XmlDocument document, string idValue)
        {
            if (idValue != null && idValue.IndexOf('\'') >= 0)
                return null;
            XmlNamespaceManager nsmgr = new XmlNamespaceManager(new NameTable());
            nsmgr.AddNamespace("wsu", Namespaces.NsWsu);
            XmlNodeList xIds = document.SelectNodes("//*[@wsu:Id='" + idValue + "' or @wsu:ID='" + idValue + "' or @wsu:ID='" + idValue + "']", nsmgr);
            if (xIds.Count != 1)
                return null;
            return (XmlElement)xIds.Item(0);
        }
    }
}
