// Заглушка веб-сервиса ФСС ЭЛН v2 (getPrivateLNData, prParseReestrFile): расшифровывает запрос ключом контейнера ФСС,
// проверяет каждую подпись wsse:Security и отвечает requestId/status/mess, зашифровав ответ для сертификата из заголовка.
// Свой код на заглушке провайдера (stubs/Gost), не на классах проекта.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Security;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography.Xml;
using System.Text;
using System.Xml;
using CryptoPro.Sharpei;
using CryptoPro.Sharpei.Xml;
using GostCryptography.Gost_R3410;
using GostCryptography.Xml;

namespace Hosts
{
	public static class Fss
	{
		const string SoapNs = "http://schemas.xmlsoap.org/soap/envelope/";

		public static HttpListener Start(string prefix, string containerName)
		{
			var key = new Gost_R3410_2012_256_AsymmetricAlgorithm(new CspParameters { KeyContainerName = containerName });
			return Program.Listen(prefix, (request, body) =>
			{
				try
				{
					return (200, "text/xml; charset=utf-8", Encoding.UTF8.GetBytes(Answer(request.Headers["SOAPAction"], body, key)));
				}
				catch (Exception e)
				{
					var fault = $"<SOAP-ENV:Envelope xmlns:SOAP-ENV=\"{SoapNs}\"><SOAP-ENV:Body><SOAP-ENV:Fault><faultcode>SOAP-ENV:Client</faultcode><faultstring>{SecurityElement.Escape(e.Message)}</faultstring></SOAP-ENV:Fault></SOAP-ENV:Body></SOAP-ENV:Envelope>";
					return (500, "text/xml; charset=utf-8", Encoding.UTF8.GetBytes(fault));
				}
			});
		}

		static string Answer(string action, byte[] body, Gost3410_2012_256 key)
		{
			action = action?.Trim('"') ?? "";
			var operation = action.EndsWith("/getPrivateLNData/v01") ? "getPrivateLNDataResponse"
				: action.EndsWith("/prParseReestrFile/v01") ? "prParseReestrFileResponse"
				: throw new Exception($"Неизвестный SOAPAction '{action}'");

			var document = new XmlDocument();
			document.LoadXml(Encoding.UTF8.GetString(body));
			var nsmgr = new XmlNamespaceManager(document.NameTable);
			nsmgr.AddNamespace("xenc", EncryptedXml.XmlEncNamespaceUrl);
			nsmgr.AddNamespace("ds", SignedXml.XmlDsigNamespaceUrl);
			nsmgr.AddNamespace("soapenv", SoapNs);
			nsmgr.AddNamespace("wsse", "http://docs.oasis-open.org/wss/2004/01/oasis-200401-wss-wssecurity-secext-1.0.xsd");
			nsmgr.AddNamespace("wsu", "http://docs.oasis-open.org/wss/2004/01/oasis-200401-wss-wssecurity-utility-1.0.xsd");

			var encryptedElement = document.SelectSingleNode("//xenc:EncryptedData", nsmgr) as XmlElement
				?? throw new Exception("Запрос не зашифрован");
			var encryptedData = new EncryptedData();
			encryptedData.LoadXml(encryptedElement);
			var encryptedKey = encryptedData.KeyInfo.OfType<KeyInfoEncryptedKey>().Single().EncryptedKey;
			var sessionKey = CPEncryptedXml.DecryptKeyClass(encryptedKey.CipherData.CipherValue, key, encryptedData.EncryptionMethod.KeyAlgorithm);
			var encryptedXml = new CPEncryptedXml(document);
			encryptedXml.ReplaceData(encryptedElement, encryptedXml.DecryptData(encryptedData, sessionKey));

			var failed = new List<string>();
			foreach (XmlElement security in document.SelectNodes("//wsse:Security", nsmgr))
			{
				var certificate = X509CertificateLoader.LoadCertificate(Convert.FromBase64String(security.SelectSingleNode("wsse:BinarySecurityToken", nsmgr).InnerText));
				var signedXml = new GostSignedXml(document.DocumentElement)
				{
					GetIdElementHandler = (doc, id) => doc.SelectSingleNode($"//*[@wsu:Id='{id.Replace("'", "")}']", nsmgr) as XmlElement
				};
				signedXml.LoadXml(security.SelectSingleNode("ds:Signature", nsmgr) as XmlElement ?? throw new Exception("Нет подписи в wsse:Security"));
				if (!signedXml.CheckSignature(X509CertificateHelper.GetPublicKeyAlgorithm(certificate)))
					failed.Add(security.GetAttribute("actor", SoapNs));
			}

			var mess = failed.Any() ? $"<elnV01:mess>{SecurityElement.Escape("Подпись не прошла проверку: " + string.Join(", ", failed))}</elnV01:mess>" : "";
			var answer = new XmlDocument();
			answer.LoadXml($"<SOAP-ENV:Envelope xmlns:SOAP-ENV=\"{SoapNs}\"><SOAP-ENV:Header/><SOAP-ENV:Body>"
				+ $"<ins:{operation} xmlns:ins=\"http://www.fss.ru/integration/types/eln/ins/v01\" xmlns:elnV01=\"http://www.fss.ru/integration/types/eln/v01\">"
				+ $"<elnV01:requestId>{Guid.NewGuid()}</elnV01:requestId><elnV01:status>{(failed.Any() ? 0 : 1)}</elnV01:status>{mess}</ins:{operation}></SOAP-ENV:Body></SOAP-ENV:Envelope>");
			var recipient = X509CertificateLoader.LoadCertificate(Convert.FromBase64String(document.SelectSingleNode("//soapenv:Header/ds:X509Certificate", nsmgr).InnerText));
			Encrypt((XmlElement)answer.DocumentElement.LastChild.FirstChild, recipient);
			return answer.OuterXml;
		}

		/// <summary>
		/// Зашифровать элемент ГОСТ 28147 (таблица Z), ключ — для сертификата получателя
		/// </summary>
		static void Encrypt(XmlElement element, X509Certificate2 recipient)
		{
			using (var sessionKey = new Gost28147CryptoServiceProvider { CipherOid = "1.2.643.7.1.2.5.1.1" })
			{
				var publicKey = (Gost3410_2012_256)X509CertificateHelper.GetPublicKeyAlgorithm(recipient);
				var encryptedKey = new EncryptedKey
				{
					CipherData = new CipherData(CPEncryptedXml.EncryptKey(sessionKey, publicKey, GostKeyWrapMethod.CryptoProKeyWrap)),
					EncryptionMethod = new EncryptionMethod("urn:ietf:params:xml:ns:cpxmlsec:algorithms:transport-gost2012-256")
				};
				encryptedKey.KeyInfo.AddClause(new KeyInfoX509Data(recipient));
				var encryptedData = new EncryptedData
				{
					Type = EncryptedXml.XmlEncElementUrl,
					EncryptionMethod = new EncryptionMethod("urn:ietf:params:xml:ns:cpxmlsec:algorithms:gost28147"),
					KeyInfo = new KeyInfo()
				};
				encryptedData.KeyInfo.AddClause(new KeyInfoEncryptedKey(encryptedKey));
				encryptedData.CipherData.CipherValue = new EncryptedXml().EncryptData(element, sessionKey, false);
				EncryptedXml.ReplaceElement(element, encryptedData, false);
			}
		}
	}
}
