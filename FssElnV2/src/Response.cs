/*
 * Holds a SOAP reply and extracts its result. ErrorChecking turns a SOAP Fault under Envelope/Body
 * into an exception. Parse decrypts the document with the caller's certificate and checks for a
 * fault. It then requires a getPrivateLNDataResponse or prParseReestrFileResponse element and
 * reads requestId, status and, when status is 0, mess into the fields.
 */
using System;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography.Xml;
using System.Xml;
using System.Xml.Serialization;
using System.Xml.Schema;

using CryptoPro.Sharpei;
using CryptoPro.Sharpei.Xml;
using System.Net.Http;
using System.Net.Http.Headers;

using GostCryptography.Gost_R3410;


namespace FssElnV2
{
	public class Response
    {
		/// <summary>
		/// XML документ ответа
		/// </summary>
		public XmlDocument XmlDocument;

		/// <summary>
		/// Ид запроса
		/// </summary>
		public string RequestID;

		/// <summary>
		/// Статус
		/// </summary>
		public int Status;

		/// <summary>
		/// Сообщение
		/// </summary>
		public string Mess;





		public Response()
		{}

		public Response(XmlDocument XmlDocument)
		{
			this.XmlDocument = XmlDocument;
		}



		
		/// <summary>
		/// The fault's inner XML becomes the exception message; a document without that
		/// Envelope/Body/Fault path passes silently.
		/// </summary>
		public static void ErrorChecking(XmlDocument xmlDocument)
		{
			var nsmgr = new XmlNamespaceManager(xmlDocument.NameTable);
			nsmgr.AddNamespace("SOAP-ENV", Namespaces.NsEnvelope);
			nsmgr.AddNamespace("wsse", Namespaces.NsWsse);

			var xmlElementSOAPFault = xmlDocument.SelectSingleNode("//SOAP-ENV:Envelope/SOAP-ENV:Body/SOAP-ENV:Fault", nsmgr);
			if (xmlElementSOAPFault != null)
			{
				throw new System.Exception(xmlElementSOAPFault.InnerXml);
			}
		}



		public void Parse(X509Certificate2 certificateMy)
		{
			// Decryption runs first because the fault and result elements may be inside
			// EncryptedData; the document is changed in place.
			Encryption.Decrypt(XmlDocument, certificateMy);

			ErrorChecking(XmlDocument);

			var nsmgr = new XmlNamespaceManager(XmlDocument.NameTable);
			nsmgr.AddNamespace("SOAP-ENV", Namespaces.NsEnvelope);
			nsmgr.AddNamespace("ins",   Namespaces.ins);
			nsmgr.AddNamespace("NsWsu", Namespaces.NsWsu);
			nsmgr.AddNamespace("elnV01", Namespaces.elnV01);


			var xmlElementRs = XmlDocument.SelectSingleNode("//ins:getPrivateLNDataResponse", nsmgr) as XmlElement;
			if (xmlElementRs == null)
			{
				xmlElementRs = XmlDocument.SelectSingleNode("//ins:prParseReestrFileResponse", nsmgr) as XmlElement;
				if (xmlElementRs == null)
				{
					throw new System.Exception("Отсутствует элемент 'prParseReestrFileResponse' или элемент 'getPrivateLNDataResponse'.");
				}
			}

			// The leading // searches from the document root, not only below xmlElementRs, so the
			// first requestId anywhere in the document is taken; the same holds for status and
			// mess.
			var xmlElementRequestId = xmlElementRs.SelectSingleNode("//elnV01:requestId", nsmgr) as XmlElement;
			if (xmlElementRequestId == null)
			{
				throw new System.Exception("Отсутствует элемент 'requestId'.");
			}

			RequestID = xmlElementRequestId.InnerText;



			var xmlElementStatus = xmlElementRs.SelectSingleNode("//elnV01:status", nsmgr) as XmlElement;
			if (xmlElementStatus == null)
			{
				throw new System.Exception("Отсутствует элемент 'status'.");
			}

			// int.Parse throws on non-numeric text. Only 0 and 1 are accepted, and 0 also requires
			// a mess element.
			Status = int.Parse(xmlElementStatus.InnerText);
			if (Status != 0 && Status != 1)
			{
				throw new System.Exception(string.Format("Неизвестное значение элемента 'status'.{0}", Status));
			}

			if (Status == 0)
			{
				var xmlElementMess = xmlElementRs.SelectSingleNode("//elnV01:mess", nsmgr) as XmlElement;
				if (xmlElementMess == null)
				{
					throw new System.Exception("Отсутствует элемент 'mess'.");
				}

				Mess = xmlElementMess.InnerText;
			}
		}
	}
}
