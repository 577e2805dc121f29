/*
 * Exercises the signing and encryption exports of FssElnV2 the way the host calls them, each time
 * through a new Client object without InitClient. SignLN and SignReestr take certificates by
 * native handle, while SignLN2 and SignReestr2 open the signer container by name and password. The
 * signed envelope is read back from GetResult and checked by XPath: header certificates,
 * WS-Security tokens, reference URIs built from regNum or lnCode, and the power-of-attorney uuid.
 * Encryption is checked by decrypting with the FSS certificate and verifying before and after
 * tampering. Errors and deleted handles are checked through GetError and the handle table.
 */
using System;
using System.Linq;
using System.Xml;
using FssElnV2;
using Xunit;

namespace BackEnd.Tests
{
	/// <summary>
	/// Подпись и шифрование FssElnV2 так, как их вызывает хост
	/// </summary>
	public unsafe class SigningTests
	{
		/// <summary>
		/// regNum 7700000001 must show up in the REGNO reference and must be absent after
		/// encryption. lnCode is the element the tamper checks rewrite.
		/// </summary>
		const string LnRequest = "<ins:getPrivateLNDataRequest xmlns:ins=\"http://www.fss.ru/integration/types/eln/ins/v01\"><ins:regNum>7700000001</ins:regNum><ins:lnCode>910000000001</ins:lnCode></ins:getPrivateLNDataRequest>";
		/// <summary>
		/// Two rows give two ELN references, each signed by three actors.
		/// </summary>
		const string Rowset = "<ns:rowset xmlns:ns=\"http://www.fss.ru/integration/types/eln/ins/v01\"><ns:row><ns:lnCode>910000000001</ns:lnCode></ns:row><ns:row><ns:lnCode>910000000002</ns:lnCode></ns:row></ns:rowset>";

		/// <summary>
		/// No InitClient is called, since signing and encryption here succeed without a service
		/// URL.
		/// </summary>
		static int Client()
		{
			fixed (char* type = "Client")
				return Interface.CreateObject(type);
		}

		internal static XmlDocument SignLN(int handle, string mchdId)
		{
			fixed (char* xml = LnRequest)
			fixed (char* mchd = mchdId)
				Assert.True(Interface.SignLN(handle, xml, Host.Insurer.Handle, Host.Insurer.Handle, mchd), Host.Error(Interface.GetError, handle));
			var document = new XmlDocument();
			document.LoadXml(Host.Result(Interface.GetResult, handle));
			return document;
		}

		internal static XmlDocument SignReestr(int handle, string reestr = Rowset)
		{
			fixed (char* xml = reestr)
			fixed (char* regNum = "7700000001")
			fixed (char* mchd = "")
				Assert.True(Interface.SignReestr(handle, xml, regNum, Host.Insurer.Handle, Host.Chief.Handle, Host.Accountant.Handle, Host.Insurer.Handle, mchd), Host.Error(Interface.GetError, handle));
			var document = new XmlDocument();
			document.LoadXml(Host.Result(Interface.GetResult, handle));
			return document;
		}

		internal static string Encrypt(int handle, string xml)
		{
			fixed (char* text = xml)
				Assert.True(Interface.Encrypt(handle, text, Host.Fss.Handle), Host.Error(Interface.GetError, handle));
			return Host.Result(Interface.GetResult, handle);
		}

		static string Token(XmlNode security, XmlNamespaceManager nsmgr)
		{
			// Line breaks are removed because the token is compared with Convert.ToBase64String
			// output, which has none.
			return security.SelectSingleNode("wsse:BinarySecurityToken", nsmgr).InnerText.Replace("\r\n", "");
		}

		[Fact]
		public void SignLNSignsBodyForInsurerWithPowerOfAttorney()
		{
			var handle = Client();
			var document = SignLN(handle, "7d1e6f0a-0000-4000-8000-000000000001");
			// GetResult must copy one character into a one-character buffer and still report the
			// full length.
			Assert.True(Host.Fits(Interface.GetResult, handle));
			var nsmgr = Host.Namespaces(document);

			var header = document.SelectSingleNode("/soapenv:Envelope/soapenv:Header", nsmgr);
			Assert.Equal(Convert.ToBase64String(Host.Insurer.RawData), header.SelectSingleNode("ds:X509Certificate", nsmgr).InnerText);
			var security = header.SelectSingleNode("wsse:Security", nsmgr);
			Assert.Equal(Convert.ToBase64String(Host.Insurer.RawData), Token(security, nsmgr));
			// The reference points at the body id made from regNum.
			Assert.Equal("#REGNO_7700000001", security.SelectSingleNode("ds:Signature/ds:SignedInfo/ds:Reference/@URI", nsmgr).Value);
			Assert.NotEmpty(security.SelectSingleNode("ds:Signature/ds:SignatureValue", nsmgr).InnerText);
			// A non-empty power-of-attorney id is written as uuid inside ds:Object. The SignLN2
			// test shows there is no ds:Object when the id is empty.
			Assert.Equal("7d1e6f0a-0000-4000-8000-000000000001", security.SelectSingleNode("ds:Signature/ds:Object//*[local-name()='uuid']", nsmgr).InnerText);
			Assert.NotNull(document.SelectSingleNode("/soapenv:Envelope/soapenv:Body/ins:getPrivateLNDataRequest", nsmgr));
		}

		[Fact]
		public void SignLN2SignsWithContainerKeyAndRefusesWrongPassword()
		{
			var handle = Client();
			bool Sign(string password)
			{
				fixed (char* xml = LnRequest)
				fixed (char* name = "signer")
				fixed (char* pass = password)
				fixed (char* mchd = "")
					return Interface.SignLN2(handle, xml, name, pass, Host.Insurer.Handle, mchd);
			}

			// 1234 is the password Host gave the signer container. The token must therefore carry
			// the signer certificate, not the insurer certificate that is also passed.
			Assert.True(Sign("1234"), Host.Error(Interface.GetError, handle));
			var document = new XmlDocument();
			document.LoadXml(Host.Result(Interface.GetResult, handle));
			var nsmgr = Host.Namespaces(document);
			var security = document.SelectSingleNode("//wsse:Security", nsmgr);
			Assert.Equal(Convert.ToBase64String(Host.Signer.RawData), Token(security, nsmgr));
			Assert.Null(security.SelectSingleNode("ds:Signature/ds:Object", nsmgr));

			// A wrong password makes the call return false and puts the message in GetError.
			Assert.False(Sign("0000"));
			Assert.Contains("Неверный пароль", Host.Error(Interface.GetError, handle));
		}

		[Fact]
		public void SignReestrSignsEveryRowByThreeActors()
		{
			var document = SignReestr(Client());
			var nsmgr = Host.Namespaces(document);

			Assert.NotNull(document.SelectSingleNode("/soapenv:Envelope/soapenv:Body/ins:prParseFilelnlpuRequest/ins:request/ins:pXmlFile/ins:rowset", nsmgr));
			var securities = document.SelectNodes("/soapenv:Envelope/soapenv:Header/wsse:Security", nsmgr).Cast<XmlElement>().ToList();
			// Two rows times three actors give six Security headers.
			Assert.Equal(6, securities.Count);
			var expected = new[] { Host.Insurer, Host.Accountant, Host.Chief };
			for (var i = 0; i < 6; i++)
			{
				// i % 3 picks the actor and i / 3 + 1 picks the row. So i = 4 expects the
				// accountant token on #ELN_910000000002.
				Assert.Equal(Convert.ToBase64String(expected[i % 3].RawData), Token(securities[i], nsmgr));
				Assert.Equal($"#ELN_91000000000{i / 3 + 1}", securities[i].SelectSingleNode("ds:Signature/ds:SignedInfo/ds:Reference/@URI", nsmgr).Value);
			}

			// Input that is already a SOAP envelope must not be wrapped again. The result keeps
			// exactly one Header and one Body, with the same six headers.
			var enveloped = SignReestr(Client(), $"<soapenv:Envelope xmlns:soapenv=\"http://schemas.xmlsoap.org/soap/envelope/\"><soapenv:Header/><soapenv:Body>{Rowset}</soapenv:Body></soapenv:Envelope>");
			Assert.Equal(new[] { "Header", "Body" }, enveloped.DocumentElement.ChildNodes.Cast<XmlNode>().Select(node => node.LocalName));
			Assert.Equal(6, enveloped.SelectNodes("/soapenv:Envelope/soapenv:Header/wsse:Security", nsmgr).Count);
		}

		[Fact]
		public void SignReestr2SignsEveryActorWithContainerKey()
		{
			var handle = Client();
			fixed (char* xml = Rowset)
			fixed (char* regNum = "7700000001")
			fixed (char* name = "signer")
			fixed (char* pass = "1234")
			fixed (char* mchd = "")
				Assert.True(Interface.SignReestr2(handle, xml, regNum, name, pass, Host.Insurer.Handle, mchd), Host.Error(Interface.GetError, handle));
			var document = new XmlDocument();
			document.LoadXml(Host.Result(Interface.GetResult, handle));
			var nsmgr = Host.Namespaces(document);

			var securities = document.SelectNodes("//wsse:Security", nsmgr).Cast<XmlNode>().ToList();
			Assert.Equal(6, securities.Count);
			// With a container key, every actor's signature carries the signer certificate.
			Assert.All(securities, security => Assert.Equal(Convert.ToBase64String(Host.Signer.RawData), Token(security, nsmgr)));
		}

		[Fact]
		public void EncryptHidesEnvelopeThatFssDecryptsAndVerifies()
		{
			var handle = Client();
			var encrypted = new XmlDocument();
			encrypted.LoadXml(Encrypt(handle, SignLN(handle, "").OuterXml));
			var nsmgr = Host.Namespaces(encrypted);
			var body = encrypted.SelectSingleNode("/soapenv:Envelope/soapenv:Body", nsmgr);
			Assert.Single(body.ChildNodes);
			Assert.Equal("EncryptedData", body.FirstChild.LocalName);
			// regNum is missing from the whole text, including the REGNO reference, so the header
			// signature is hidden as well as the body.
			Assert.DoesNotContain("7700000001", encrypted.OuterXml);
			Assert.Equal("urn:ietf:params:xml:ns:cpxmlsec:algorithms:transport-gost2012-256", encrypted.SelectSingleNode("//xenc:EncryptedKey/xenc:EncryptionMethod/@Algorithm", nsmgr).Value);

			// Decrypt changes the document in place using the FSS private key, and the same object
			// is verified next.
			Encryption.Decrypt(encrypted, Host.Fss);
			Assert.True(Signature.VerifySign(encrypted, false));

			// Changing lnCode after decryption must make the signature check fail.
			encrypted.SelectSingleNode("//ins:lnCode", nsmgr).InnerText = "910000000009";
			Assert.False(Signature.VerifySign(encrypted, false));
		}

		[Fact]
		public void ErrorsReachHostBuffer()
		{
			var handle = Client();
			fixed (char* xml = "<other/>")
			fixed (char* mchd = "")
				Assert.False(Interface.SignLN(handle, xml, Host.Insurer.Handle, Host.Insurer.Handle, mchd));
			Assert.Contains("Отсутствует элемент 'getPrivateLNDataRequest'", Host.Error(Interface.GetError, handle));

			fixed (char* xml = Rowset)
			fixed (char* regNum = "")
			fixed (char* mchd = "")
				Assert.False(Interface.SignReestr(handle, xml, regNum, Host.Insurer.Handle, Host.Chief.Handle, Host.Accountant.Handle, Host.Insurer.Handle, mchd));
			Assert.Contains("Отсутствует регистрационный номер ФСС", Host.Error(Interface.GetError, handle));
		}

		[Fact]
		public void DeletedHandleIsRefused()
		{
			var handle = Client();
			Interface.DeleteObject(handle);
			int size;
			// After deletion, both a getter and InitClient return false for the handle.
			Assert.False(Interface.GetResult(handle, IntPtr.Zero, &size));
			fixed (char* uri = "http://127.0.0.1/")
				Assert.False(Interface.InitClient(handle, uri));
			// Looking up a live handle must not fail while other clients are created and deleted
			// on another thread.
			Assert.True(Host.FoundWhileOthersChange(Client, Interface.DeleteObject, Interface.HandleToObject));
		}
	}
}
