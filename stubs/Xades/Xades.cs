// Заглушка: стоит вместо библиотеки Xades (подпись XAdES-T). Только члены, которые вызывает Adapter.cs:
// вложенная подпись ГОСТ всего документа со SignedProperties и меткой времени RFC 3161 от TSA.
using System;
using System.IO;
using System.Net.Http;
using System.Numerics;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography.Xml;
using System.Xml;
using GostCryptography.Base;
using GostCryptography.Config;
using GostCryptography.Xml;
using Org.BouncyCastle.Asn1.Rosstandart;
using Org.BouncyCastle.Tsp;

namespace Xades.Implementations
{
	/// <summary>
	/// Криптопровайдер ГОСТ Р 34.10-2012 (256) / ГОСТ Р 34.11-2012 (256)
	/// </summary>
	public class GostCryptoProvider
	{
		public string SignatureMethod => GostCryptoConfig.SignatureUri;

		public string DigestMethod => GostCryptoConfig.HashUri;

		public string DigestOid => RosstandartObjectIdentifiers.id_tc26_gost_3411_12_256.Id;

		public byte[] ComputeHash(byte[] data)
		{
			using (var hash = new GostHashAlgorithm())
				return hash.ComputeHash(data);
		}

		public AsymmetricAlgorithm GetSigningKey(X509Certificate2 certificate) => X509CertificateHelper.GetPrivateKeyAlgorithm(certificate);
	}
}

namespace Xades
{
	/// <summary>
	/// Подпись XAdES-T документа
	/// </summary>
	public class XadesTSignedXml
	{
		const string XadesNs = "http://uri.etsi.org/01903/v1.3.2#";
		const string ExcC14N = "http://www.w3.org/2001/10/xml-exc-c14n#";

		readonly XmlDocument document;
		readonly string tsaUrl;
		XmlElement signature;

		public XadesTSignedXml(XmlDocument document, string tsaUrl)
		{
			this.document = document;
			this.tsaUrl = tsaUrl;
		}

		public Implementations.GostCryptoProvider CryptoProvider { get; set; }

		public void ComputeSignature(X509Certificate2 certificate, string signatureLocationId)
		{
			var id = "xmldsig-" + Guid.NewGuid().ToString("N");
			var properties = new XmlDocument();
			XmlElement Add(XmlNode parent, string name, string ns = XadesNs, string text = null)
			{
				var element = (parent as XmlDocument ?? parent.OwnerDocument).CreateElement(ns == XadesNs ? "xades" : "ds", name, ns);
				if (text != null)
					element.InnerText = text;
				parent.AppendChild(element);
				return element;
			}
			var qualifying = Add(properties, "QualifyingProperties");
			qualifying.SetAttribute("Target", "#" + id);
			var signed = Add(qualifying, "SignedProperties");
			signed.SetAttribute("Id", id + "-signedprops");
			var signatureProperties = Add(signed, "SignedSignatureProperties");
			Add(signatureProperties, "SigningTime", text: XmlConvert.ToString(DateTime.Now, XmlDateTimeSerializationMode.Local));
			var cert = Add(Add(signatureProperties, "SigningCertificate"), "Cert");
			var digest = Add(cert, "CertDigest");
			Add(digest, "DigestMethod", SignedXml.XmlDsigNamespaceUrl).SetAttribute("Algorithm", CryptoProvider.DigestMethod);
			Add(digest, "DigestValue", SignedXml.XmlDsigNamespaceUrl, Convert.ToBase64String(CryptoProvider.ComputeHash(certificate.RawData)));
			var issuerSerial = Add(cert, "IssuerSerial");
			Add(issuerSerial, "X509IssuerName", SignedXml.XmlDsigNamespaceUrl, certificate.Issuer);
			Add(issuerSerial, "X509SerialNumber", SignedXml.XmlDsigNamespaceUrl, new BigInteger(certificate.GetSerialNumber(), isUnsigned: true).ToString());

			var signedXml = new GostSignedXml(document.DocumentElement)
			{
				GetIdElementHandler = (doc, value) => value == signed.GetAttribute("Id") ? signed : null,
				SigningKey = CryptoProvider.GetSigningKey(certificate)
			};
			signedXml.Signature.Id = id;
			signedXml.SignedInfo.SignatureMethod = CryptoProvider.SignatureMethod;
			signedXml.SignedInfo.CanonicalizationMethod = ExcC14N;
			var content = new Reference("") { DigestMethod = CryptoProvider.DigestMethod };
			content.AddTransform(new XmlDsigEnvelopedSignatureTransform());
			content.AddTransform(new XmlDsigExcC14NTransform());
			signedXml.AddReference(content);
			var signedProperties = new Reference("#" + signed.GetAttribute("Id")) { DigestMethod = CryptoProvider.DigestMethod, Type = "http://uri.etsi.org/01903#SignedProperties" };
			signedProperties.AddTransform(new XmlDsigExcC14NTransform());
			signedXml.AddReference(signedProperties);
			signedXml.KeyInfo.AddClause(new KeyInfoX509Data(certificate));
			signedXml.AddObject(new DataObject { Data = properties.ChildNodes });
			signedXml.ComputeSignature();
			signature = signedXml.GetXml();

			// Метка времени над каноническим SignatureValue.
			var signatureValue = new XmlDocument();
			signatureValue.LoadXml(signature["SignatureValue", SignedXml.XmlDsigNamespaceUrl].OuterXml);
			var c14n = new XmlDsigExcC14NTransform();
			c14n.LoadInput(signatureValue);
			var request = new TimeStampRequestGenerator();
			request.SetCertReq(true);
			var timeStampRequest = request.Generate(CryptoProvider.DigestOid, CryptoProvider.ComputeHash(((MemoryStream)c14n.GetOutput(typeof(Stream))).ToArray()), new Org.BouncyCastle.Math.BigInteger(64, new Random()));
			var response = new TimeStampResponse(RequestTimeStamp(timeStampRequest.GetEncoded()));
			response.Validate(timeStampRequest);
			if (response.TimeStampToken == null)
				throw new Exception($"TSA отказал в метке времени: {response.GetStatusString()}");

			var unsigned = Add(Add(signature.SelectSingleNode("*/*[local-name()='QualifyingProperties']"), "UnsignedProperties"), "UnsignedSignatureProperties");
			var timeStamp = Add(unsigned, "SignatureTimeStamp");
			Add(timeStamp, "CanonicalizationMethod", SignedXml.XmlDsigNamespaceUrl).SetAttribute("Algorithm", ExcC14N);
			Add(timeStamp, "EncapsulatedTimeStamp", text: Convert.ToBase64String(response.TimeStampToken.GetEncoded()));
		}

		byte[] RequestTimeStamp(byte[] request)
		{
			using (var client = new HttpClient())
			{
				var content = new ByteArrayContent(request);
				content.Headers.ContentType = new System.Net.Http.Headers.MediaTypeHeaderValue("application/timestamp-query");
				var answer = client.PostAsync(tsaUrl, content).Result;
				if (!answer.IsSuccessStatusCode)
					throw new Exception($"TSA ответил {(int)answer.StatusCode} {answer.ReasonPhrase}");
				return answer.Content.ReadAsByteArrayAsync().Result;
			}
		}

		public void InjectSignatureTo(XmlDocument target)
		{
			target.DocumentElement.AppendChild(target.ImportNode(signature, true));
		}
	}
}
