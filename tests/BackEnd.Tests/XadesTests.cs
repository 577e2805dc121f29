/*
 * Checks XAdES-T signing through Xades.Adapter the way the host calls it. A client is created and
 * InitClient runs. Sign then signs a small document with the signer container and a timestamp from
 * the loopback TSA. The result is checked twice: the timestamp imprint must match the canonical
 * SignatureValue, and the GOST signature must verify before, but not after, the signed content
 * changes. Failures and deleted handles are checked through GetError and the handle table.
 */
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography.Xml;
using System.Xml;
using GostCryptography.Base;
using GostCryptography.Xml;
using Org.BouncyCastle.Tsp;
using Xades.Adapter;
using Xunit;

namespace BackEnd.Tests
{
	/// <summary>
	/// Подпись XAdES-T через Xades.Adapter так, как её вызывает хост
	/// </summary>
	public unsafe class XadesTests
	{
		const string Document = "<doc xmlns=\"urn:test\"><item>100</item></doc>";

		static int Client()
		{
			fixed (char* type = "Client")
				return Adapter.CreateObject(type);
		}

		static bool Sign(int handle, string tsaUrl)
		{
			fixed (char* xml = Document)
			fixed (char* tsa = tsaUrl)
			fixed (char* name = "signer")
			fixed (char* password = "1234")
				return Adapter.InitClient(handle) && Adapter.Sign(handle, xml, tsa, name, password);
		}

		[Fact]
		public void SignMakesTimestampedSignatureOfDocument()
		{
			var handle = Client();
			Assert.True(Sign(handle, Host.TsaUrl), Host.Error(Adapter.GetError, handle));
			// Whitespace is kept so that reparsing does not change the bytes the signature covers.
			var document = new XmlDocument { PreserveWhitespace = true };
			document.LoadXml(Host.Result(Adapter.GetResult, handle));
			Assert.True(Host.Fits(Adapter.GetResult, handle));
			var nsmgr = Host.Namespaces(document);

			var signature = (XmlElement)document.SelectSingleNode("/*/ds:Signature", nsmgr);
			Assert.NotNull(signature.SelectSingleNode("ds:Object/xades:QualifyingProperties/xades:SignedProperties//xades:SigningCertificate", nsmgr));
			var encapsulated = signature.SelectSingleNode("ds:Object//xades:SignatureTimeStamp/xades:EncapsulatedTimeStamp", nsmgr).InnerText;
			var token = new TimeStampToken(new Org.BouncyCastle.Cms.CmsSignedData(Convert.FromBase64String(encapsulated)));
			var signatureValue = new XmlDocument();
			// SignatureValue is copied into a document of its own and canonicalized with exclusive
			// C14N, the same way it was hashed for the timestamp request.
			signatureValue.LoadXml(signature.SelectSingleNode("ds:SignatureValue", nsmgr).OuterXml);
			var c14n = new XmlDsigExcC14NTransform();
			c14n.LoadInput(signatureValue);
			Assert.Equal(new GostHashAlgorithm().ComputeHash((Stream)c14n.GetOutput(typeof(Stream))), token.TimeStampInfo.GetMessageImprintDigest());

			bool Verify()
			{
				var signedXml = new GostSignedXml(document.DocumentElement);
				signedXml.LoadXml((XmlElement)document.SelectSingleNode("/*/ds:Signature", nsmgr));
				return signedXml.CheckSignature(X509CertificateHelper.GetPublicKeyAlgorithm(Host.Signer));
			}
			Assert.True(Verify());
			// Changing 100 to 900 in the signed item must make verification fail.
			document.LoadXml(document.OuterXml.Replace("<item>100</item>", "<item>900</item>"));
			Assert.False(Verify());
		}

		[Fact]
		public void SignFailuresReachHostBuffer()
		{
			var handle = Client();
			Assert.False(Sign(handle, ""));
			Assert.Contains("Пустой адрес TSA", Host.Error(Adapter.GetError, handle));

			// FreePrefix gives a port nobody listens on, so the HTTP request fails and its
			// exception type reaches the error text.
			Assert.False(Sign(handle, Host.FreePrefix()));
			Assert.Contains("HttpRequestException", Host.Error(Adapter.GetError, handle));
		}

		[Fact]
		public void DeletedHandleIsRefused()
		{
			var handle = Client();
			Adapter.DeleteObject(handle);
			Assert.False(Adapter.InitClient(handle));
			Assert.False(Sign(handle, Host.TsaUrl));
			Assert.True(Host.FoundWhileOthersChange(Client, Adapter.DeleteObject, Adapter.HandleToObject));
		}
	}
}
