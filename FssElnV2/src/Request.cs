/*
 * Wraps request XML in SOAP envelopes and adds WS-Security blocks, changing the caller's
 * XmlDocument in place. SignLN moves the request element into a new Body that carries a wsu:Id,
 * then signs that Body once with the insurer certificate. SignReestr gives every row a wsu:Id,
 * builds or reuses an envelope, and signs each row three times, with the insurer, accountant and
 * chief certificates. Signature.Sign finds the signed element by searching the whole document for
 * its wsu:Id, so that element must be attached to the document before signing. Encrypt then wraps
 * the document element left by Encryption.Encrypt in another envelope.
 */
using System;
using System.Collections.Generic;
using System.Security.Cryptography.X509Certificates;
using System.Xml;

namespace FssElnV2
{
    /// <summary>
    /// запрос на получение данных
    /// </summary>
    public class Request
    {
        public Request() { }

        /// <summary>
        /// подписать данные для скачивания данных
        /// </summary>
        public void SignLN(XmlDocument xmlDocument, X509Certificate2 certInsurer, X509Certificate2 certEncryptResponse, string mchdId)
        {
            XmlNamespaceManager nsmgr = new XmlNamespaceManager(xmlDocument.NameTable);
            nsmgr.AddNamespace("ins", Namespaces.ins);

            // The element is matched anywhere in the document and later moved into the new Body,
            // so it is expected to be the document root. Moving it empties the document, which
            // lets the envelope be appended as the new root further down.
            XmlElement xmlElementRequest = xmlDocument.SelectSingleNode("//ins:getPrivateLNDataRequest", nsmgr) as XmlElement;
            if (xmlElementRequest == null)
                throw new Exception("Отсутствует элемент 'getPrivateLNDataRequest'");

            XmlElement fssRegNum = xmlDocument.SelectSingleNode("//ins:regNum", nsmgr) as XmlElement;
            if (fssRegNum == null)
                throw new Exception("Отсутствует элемент 'regNum'");
            string regNumValue = fssRegNum.InnerText;
            string insurerRef = $"http://eln.fss.ru/actor/insurer/{regNumValue}";

            XmlElement envelopeBody = xmlDocument.CreateElement("soapenv", "Body", Namespaces.NsEnvelope);
            string referenceIdOut = $"REGNO_{regNumValue}";
            envelopeBody.SetAttribute("xmlns:wsu", Namespaces.NsWsu);
            // The signature Reference points at this wsu:Id as #REGNO_…, and
            // Signature.GetIdElement resolves it.
            envelopeBody.SetAttribute("Id", Namespaces.NsWsu, referenceIdOut);
            // AppendChild moves the request node out of its current parent into the Body.
            envelopeBody.AppendChild(xmlElementRequest);

            XmlElement soapEnvelope = xmlDocument.CreateElement("soapenv", "Envelope", Namespaces.NsEnvelope);
            soapEnvelope.SetAttribute("xmlns:ds", Namespaces.NsdDs);
            soapEnvelope.SetAttribute("xmlns:wsse", Namespaces.NsWsse);

            XmlElement soapHeader = xmlDocument.CreateElement("soapenv", "Header", Namespaces.NsEnvelope);
            XmlElement x509Ds = xmlDocument.CreateElement("X509Certificate", Namespaces.NsdDs);
            // Only the public certificate is exported (X509ContentType.Cert), base64-encoded on a
            // single line. It sits directly in the Header, outside Security.
            x509Ds.InnerText = Convert.ToBase64String(certEncryptResponse.Export(X509ContentType.Cert), Base64FormattingOptions.None);
            soapHeader.AppendChild(x509Ds);
            XmlElement soapSecurity = xmlDocument.CreateElement("wsse", "Security", Namespaces.NsWsse);
            // actor is written as an attribute in the soapenv namespace. The same URI becomes the
            // token's wsu:Id, so the signature's KeyInfo reference #actor points at this token.
            soapSecurity.SetAttribute("actor", Namespaces.NsEnvelope, insurerRef);
            XmlElement soapBinarySecurityToken = xmlDocument.CreateElement("wsse", "BinarySecurityToken", Namespaces.NsWsse);
            soapBinarySecurityToken.SetAttribute("EncodingType", "http://docs.oasis-open.org/wss/2004/01/oasis-200401-wss-soap-message-security-1.0#Base64Binary");
            soapBinarySecurityToken.SetAttribute("ValueType", "http://docs.oasis-open.org/wss/2004/01/oasis-200401-wss-x509-token-profile-1.0#X509v3");
            soapBinarySecurityToken.SetAttribute("Id", Namespaces.NsWsu, insurerRef);
            soapBinarySecurityToken.InnerText = Convert.ToBase64String(certInsurer.Export(X509ContentType.Cert), Base64FormattingOptions.None);
            soapSecurity.AppendChild(soapBinarySecurityToken);
            soapHeader.AppendChild(soapSecurity);

            soapEnvelope.AppendChild(soapHeader);
            soapEnvelope.AppendChild(envelopeBody);

            // The envelope must be appended before signing, because the reference is found by
            // searching the document and a detached Body would not be found.
            xmlDocument.AppendChild(soapEnvelope);

            // The whole envelope is the signing context, but only the element with Id REGNO_… is
            // digested. The Signature is added to Security afterwards, outside the signed Body, so
            // adding it leaves the digest unchanged.
            XmlElement signature = Signature.Sign(xmlDocument.DocumentElement, certInsurer, referenceIdOut, insurerRef, mchdId);
            soapSecurity.AppendChild(signature);
        }

        /// <summary>
        /// подписать данные для чтения статуса реестра
        /// </summary>
        public void SignReestr(XmlDocument xmlDocument, string regNum, X509Certificate2 certInsurer, X509Certificate2 certChief, X509Certificate2 certifAccountant, X509Certificate2 certEncryptResponse, string mchdId)
        {
            XmlNamespaceManager nsmgr = new XmlNamespaceManager(xmlDocument.NameTable);
            const string ns = "ns";
            nsmgr.AddNamespace(ns, Namespaces.ins);
            nsmgr.AddNamespace("soapenv", Namespaces.NsEnvelope);

            // Only the first rowset anywhere in the document is used, and its rows are the only
            // elements that get signed.
            XmlElement rowset = xmlDocument.SelectSingleNode($"//{ns}:rowset", nsmgr) as XmlElement;
            if (rowset == null)
                throw new Exception($"Неверный формат файла. Отсутствует '{ns}:rowset'");

            XmlNodeList rows = rowset.SelectNodes($"{ns}:row", nsmgr);
            if (rows == null)
                throw new Exception($"Неверный формат файла. Отсутствует '{ns}:row'");

            List<string> lnCodes = new List<string>();
            foreach (XmlElement element in rows)
            {
                XmlElement xmlLnCode = element.SelectSingleNode($"{ns}:lnCode", nsmgr) as XmlElement;
                if (xmlLnCode == null)
                    throw new Exception($"Неверный формат файла. Отсутствует 'ln_code'");
                // InnerXml is used, not InnerText, so any markup inside lnCode becomes part of the
                // Id and actor strings. For example, lnCode 900 gives the Id ELN_900.
                string lnCode = xmlLnCode.InnerXml;
                lnCodes.Add(lnCode);

                string referenceId = $"ELN_{lnCode}";
                element.SetAttribute("xmlns:wsu", Namespaces.NsWsu);
                // Ids must be unique: GetIdElement resolves an Id only when exactly one element
                // carries it, so two rows with the same lnCode leave ELN_… unresolved during
                // signing.
                element.SetAttribute("Id", Namespaces.NsWsu, referenceId);
            }

            // Сформируем конверт сообщения, если он отсутствуем
            // ReSharper disable once JoinDeclarationAndInitializer
            XmlElement envelope = xmlDocument.SelectSingleNode("//soapenv:Envelope", nsmgr) as XmlElement;
            // ReSharper disable once JoinDeclarationAndInitializer
            XmlElement envelopeBody;
            // ReSharper disable once JoinDeclarationAndInitializer
            XmlElement envelopeHeader;
            // Without an envelope, the current document root is moved under request/pXmlFile
            // inside prParseFilelnlpuRequest in a new Body. The new envelope then becomes the only
            // root.
            if (envelope == null)
            {
                XmlElement prParseFilelnlpuRequest = xmlDocument.CreateElement("prParseFilelnlpuRequest", Namespaces.ins);

                XmlElement request = xmlDocument.CreateElement("request", Namespaces.ins);
                XmlElement regNumXml = xmlDocument.CreateElement("regNum", Namespaces.ins);
                regNumXml.InnerText = regNum;
                request.AppendChild(regNumXml);
                XmlElement pXmlFile = xmlDocument.CreateElement("pXmlFile", Namespaces.ins);
                pXmlFile.AppendChild(xmlDocument.DocumentElement);
                request.AppendChild(pXmlFile);

                prParseFilelnlpuRequest.AppendChild(request);

                envelopeBody = xmlDocument.CreateElement("soapenv", "Body", Namespaces.NsEnvelope);
                envelopeBody.AppendChild(prParseFilelnlpuRequest);

                XmlElement soapEnvelope = xmlDocument.CreateElement("soapenv", "Envelope", Namespaces.NsEnvelope);
                soapEnvelope.SetAttribute("xmlns:ds", Namespaces.NsdDs);
                soapEnvelope.SetAttribute("xmlns:wsse", Namespaces.NsWsse);
                envelopeHeader = xmlDocument.CreateElement("soapenv", "Header", Namespaces.NsEnvelope);
                soapEnvelope.AppendChild(envelopeHeader);
                soapEnvelope.AppendChild(envelopeBody);

                xmlDocument.AppendChild(soapEnvelope);
            }
            else
            {
                // An existing Header is reused, or a new one is created. PrependChild either
                // inserts the new header or moves the existing one to the front of the envelope.
                envelopeHeader = envelope.SelectSingleNode("soapenv:Header", nsmgr) as XmlElement ?? xmlDocument.CreateElement("soapenv", "Header", Namespaces.NsEnvelope);
                envelope.PrependChild(envelopeHeader);

                // A reused envelope must already hold a Body. It is only checked here, because the
                // rows are signed where they already sit.
                envelopeBody = envelope.SelectSingleNode("soapenv:Body", nsmgr) as XmlElement;
                if (envelopeBody == null)
                    throw new Exception("Неверный формат файла. Отсутствует 'soapenv:Body'");
            }

            XmlElement x509Ds = xmlDocument.CreateElement("X509Certificate", Namespaces.NsdDs);
            // The export matches SignLN (public part only), but InsertLineBreaks splits the base64
            // text into lines of 76 characters.
            x509Ds.InnerText = Convert.ToBase64String(certEncryptResponse.Export(X509ContentType.Cert), Base64FormattingOptions.InsertLineBreaks);
            envelopeHeader.AppendChild(x509Ds);

            // Each row gets three Security blocks (insurer, accountant, chief), all signing the
            // same #ELN_{lnCode} reference with different certificates. For example, regNum R1 and
            // lnCode 900 give the actors …/insurer/R1/900, …/accountant/R1/900 and …/chief/R1/900.
            // With no rows the loop adds nothing, and the header holds only the certificate.
            foreach (string lnCode in lnCodes)
            {
                string referenceIdOut = $"ELN_{lnCode}";
                string actor = $"http://eln.fss.ru/actor/insurer/{regNum}/{lnCode}";
                XmlElement soapSecurity = xmlDocument.CreateElement("wsse", "Security", Namespaces.NsWsse);
                // nameof(actor) yields the literal attribute name actor, placed in the soapenv
                // namespace. The same URI is the token's wsu:Id, so KeyInfo's #actor reference
                // reaches this token.
                soapSecurity.SetAttribute($"{nameof(actor)}", Namespaces.NsEnvelope, actor);
                XmlElement soapBinarySecurityToken = xmlDocument.CreateElement("wsse", "BinarySecurityToken", Namespaces.NsWsse);
                soapBinarySecurityToken.SetAttribute("EncodingType", "http://docs.oasis-open.org/wss/2004/01/oasis-200401-wss-soap-message-security-1.0#Base64Binary");
                soapBinarySecurityToken.SetAttribute("ValueType", "http://docs.oasis-open.org/wss/2004/01/oasis-200401-wss-x509-token-profile-1.0#X509v3");
                soapBinarySecurityToken.SetAttribute("Id", Namespaces.NsWsu, actor);
                soapBinarySecurityToken.InnerText = Convert.ToBase64String(certInsurer.Export(X509ContentType.Cert), Base64FormattingOptions.InsertLineBreaks);
                soapSecurity.AppendChild(soapBinarySecurityToken);
                envelopeHeader.AppendChild(soapSecurity);

                // Each signature is computed after its Security block is in the header. The header
                // lies outside the signed row, so later blocks do not alter earlier digests.
                XmlElement signature = Signature.Sign(xmlDocument.DocumentElement, certInsurer, referenceIdOut, actor, mchdId);
                soapSecurity.AppendChild(signature);

                // actor is reused for the accountant block, which repeats the same steps with
                // certifAccountant.
                actor = $"http://eln.fss.ru/actor/accountant/{regNum}/{lnCode}";
                XmlElement soapSecurity1 = xmlDocument.CreateElement("wsse", "Security", Namespaces.NsWsse);
                soapSecurity1.SetAttribute($"{nameof(actor)}", Namespaces.NsEnvelope, actor);
                XmlElement soapBinarySecurityToken1 = xmlDocument.CreateElement("wsse", "BinarySecurityToken", Namespaces.NsWsse);
                soapBinarySecurityToken1.SetAttribute("EncodingType", "http://docs.oasis-open.org/wss/2004/01/oasis-200401-wss-soap-message-security-1.0#Base64Binary");
                soapBinarySecurityToken1.SetAttribute("ValueType", "http://docs.oasis-open.org/wss/2004/01/oasis-200401-wss-x509-token-profile-1.0#X509v3");
                soapBinarySecurityToken1.SetAttribute("Id", Namespaces.NsWsu, actor);
                soapBinarySecurityToken1.InnerText = Convert.ToBase64String(certifAccountant.Export(X509ContentType.Cert), Base64FormattingOptions.InsertLineBreaks);
                soapSecurity1.AppendChild(soapBinarySecurityToken1);
                envelopeHeader.AppendChild(soapSecurity1);

                XmlElement signature1 = Signature.Sign(xmlDocument.DocumentElement, certifAccountant, referenceIdOut, actor, mchdId);
                soapSecurity1.AppendChild(signature1);

                // The chief block repeats the same steps with certChief and the chief actor URI.
                actor = $"http://eln.fss.ru/actor/chief/{regNum}/{lnCode}";
                XmlElement soapSecurity2 = xmlDocument.CreateElement("wsse", "Security", Namespaces.NsWsse);
                soapSecurity2.SetAttribute($"{nameof(actor)}", Namespaces.NsEnvelope, actor);
                XmlElement soapBinarySecurityToken2 = xmlDocument.CreateElement("wsse", "BinarySecurityToken", Namespaces.NsWsse);
                soapBinarySecurityToken2.SetAttribute("EncodingType", "http://docs.oasis-open.org/wss/2004/01/oasis-200401-wss-soap-message-security-1.0#Base64Binary");
                soapBinarySecurityToken2.SetAttribute("ValueType", "http://docs.oasis-open.org/wss/2004/01/oasis-200401-wss-x509-token-profile-1.0#X509v3");
                soapBinarySecurityToken2.SetAttribute("Id", Namespaces.NsWsu, actor);
                soapBinarySecurityToken2.InnerText = Convert.ToBase64String(certChief.Export(X509ContentType.Cert), Base64FormattingOptions.InsertLineBreaks);
                soapSecurity2.AppendChild(soapBinarySecurityToken2);
                envelopeHeader.AppendChild(soapSecurity2);

                XmlElement signature2 = Signature.Sign(xmlDocument.DocumentElement, certChief, referenceIdOut, actor, mchdId);
                soapSecurity2.AppendChild(signature2);
            }
        }

        /// <summary>
        /// зашифровать и создать конверт для отправки
        /// </summary>
        public void Encrypt(XmlDocument xmlDocument, X509Certificate2 certificateFss)
        {
            // Encryption.Encrypt works on the current document element. The element read on the
            // next step is whatever that call leaves as the document root.
            Encryption.Encrypt(xmlDocument.DocumentElement, certificateFss);

            XmlElement soapEnvelope = xmlDocument.CreateElement("soapenv", "Envelope", Namespaces.NsEnvelope);
            XmlElement soapHeader = xmlDocument.CreateElement("soapenv", "Header", Namespaces.NsEnvelope);
            XmlElement envelopeBody = xmlDocument.CreateElement("soapenv", "Body", Namespaces.NsEnvelope);
            // Moving the document element into Body empties the document, so the new envelope can
            // be appended as its root. The Header is left empty.
            envelopeBody.AppendChild(xmlDocument.DocumentElement);

            soapEnvelope.AppendChild(soapHeader);
            soapEnvelope.AppendChild(envelopeBody);

            xmlDocument.AppendChild(soapEnvelope);
        }
    }
}
