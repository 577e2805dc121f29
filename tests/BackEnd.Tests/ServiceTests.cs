/*
 * Drives the FSS client object end to end against the loopback FSS listener. A request is signed
 * and encrypted with the SigningTests helpers and sent through an exported call. The
 * still-encrypted reply is read from the response buffers, then decrypted and parsed with
 * ParseResponse, after which the same handle returns the parsed status, XML and request id. A
 * client must run InitClient with the listener URL before sending. Other tests cover a request
 * altered after signing, a request the service cannot decrypt, and replies ParseResponse rejects.
 */
using System;
using System.Runtime.InteropServices;
using System.Xml;
using FssElnV2;
using Xunit;

namespace BackEnd.Tests
{
	/// <summary>
	/// Запросы к веб-сервису ФСС ЭЛН (заглушка на loopback) и разбор ответов так, как их вызывает хост
	/// </summary>
	public unsafe class ServiceTests
	{
		static int Client()
		{
			int handle;
			fixed (char* type = "Client")
				handle = Interface.CreateObject(type);
			fixed (char* uri = Host.FssUrl)
				Assert.True(Interface.InitClient(handle, uri));
			return handle;
		}

		static (int Status, string Xml, string RequestId) Response(int handle)
		{
			int status, size = 0, requestIdSize = 0;
			// The first call, with zero buffers, only fills in the two lengths. Each buffer then
			// gets two bytes per character plus two for a terminator.
			Assert.True(Interface.GetResponse(handle, &status, IntPtr.Zero, &size, IntPtr.Zero, &requestIdSize));
			IntPtr buffer = Marshal.AllocHGlobal(size * 2 + 2), requestId = Marshal.AllocHGlobal(requestIdSize * 2 + 2);
			try
			{
				Assert.True(Interface.GetResponse(handle, &status, buffer, &size, requestId, &requestIdSize));
				return (status, Marshal.PtrToStringUni(buffer, size), Marshal.PtrToStringUni(requestId, requestIdSize));
			}
			finally
			{
				Marshal.FreeHGlobal(buffer);
				Marshal.FreeHGlobal(requestId);
			}
		}

		static bool Parse(int handle, string xml)
		{
			fixed (char* text = xml)
				return Interface.ParseResponse(handle, text, Host.Insurer.Handle);
		}

		delegate bool Send(int handle, char* xml);

		static (int Status, string Xml, string RequestId) Round(int handle, XmlDocument signed, Send send)
		{
			// The signed envelope is encrypted for the FSS certificate before sending.
			fixed (char* xml = SigningTests.Encrypt(handle, signed.OuterXml))
				Assert.True(send(handle, xml), Host.Error(Interface.GetError, handle));
			var encrypted = Response(handle);
			// The first read still holds the encrypted reply as it came from the service.
			Assert.Contains("EncryptedData", encrypted.Xml);
			Assert.True(Parse(handle, encrypted.Xml), Host.Error(Interface.GetError, handle));
			// The second read gives the decrypted, parsed answer that ParseResponse stored.
			return Response(handle);
		}

		[Fact]
		public void GetPrivateLNDataRoundGivesStatusAndRequestId()
		{
			var handle = Client();
			var answer = Round(handle, SigningTests.SignLN(handle, ""), Interface.GetPrivateLNData);
			Assert.Equal(1, answer.Status);
			Assert.NotEmpty(answer.RequestId);
			Assert.Contains("getPrivateLNDataResponse", answer.Xml);
			Assert.DoesNotContain("EncryptedData", answer.Xml);
			// The lambdas adapt GetResponse to the ResultCall shape. The first checks the XML
			// buffer with a zero request-id buffer; the second checks the request-id buffer with a
			// zero XML buffer. Each passes a size of 0 for the buffer it does not check.
			Assert.True(Host.Fits((client, buffer, size) => { int status, other = 0; return Interface.GetResponse(client, &status, buffer, size, IntPtr.Zero, &other); }, handle));
			Assert.True(Host.Fits((client, buffer, size) => { int status, other = 0; return Interface.GetResponse(client, &status, IntPtr.Zero, &other, buffer, size); }, handle));
		}

		[Fact]
		public void RegistryRoundGivesStatus()
		{
			var handle = Client();
			Assert.Equal(1, Round(handle, SigningTests.SignReestr(handle), Interface.PrParseReestrFile).Status);
		}

		[Fact]
		public void RequestChangedAfterSigningGetsStatusZero()
		{
			var handle = Client();
			var signed = SigningTests.SignLN(handle, "");
			// Changing lnCode after signing breaks the insurer signature. The service still
			// answers, but with status 0 and a verification message instead of a failed call.
			signed.SelectSingleNode("//*[local-name()='lnCode']").InnerText = "910000000009";
			var answer = Round(handle, signed, Interface.GetPrivateLNData);
			Assert.Equal(0, answer.Status);
			Assert.Contains("Подпись не прошла проверку: http://eln.fss.ru/actor/insurer/7700000001", answer.Xml);
		}

		[Fact]
		public void RequestServiceCannotDecryptReturnsFault()
		{
			var handle = Client();
			string encrypted;
			fixed (char* xml = SigningTests.SignLN(handle, "").OuterXml)
				Assert.True(Interface.Encrypt(handle, xml, Host.Insurer.Handle));
			encrypted = Host.Result(Interface.GetResult, handle);
			fixed (char* xml = encrypted)
				Assert.False(Interface.GetPrivateLNData(handle, xml));
			Assert.Contains("Неверная имитовставка ключа", Host.Error(Interface.GetError, handle));
		}

		[Fact]
		public void ParseResponseRejectsAnswerWithoutRequestIdOrWithUnknownStatus()
		{
			var handle = Client();
			// {0} takes an optional requestId element and {1} the status value.
			const string Answer = "<SOAP-ENV:Envelope xmlns:SOAP-ENV=\"http://schemas.xmlsoap.org/soap/envelope/\"><SOAP-ENV:Body><ins:getPrivateLNDataResponse xmlns:ins=\"http://www.fss.ru/integration/types/eln/ins/v01\" xmlns:elnV01=\"http://www.fss.ru/integration/types/eln/v01\">{0}<elnV01:status>{1}</elnV01:status></ins:getPrivateLNDataResponse></SOAP-ENV:Body></SOAP-ENV:Envelope>";

			Assert.False(Parse(handle, string.Format(Answer, "", 1)));
			Assert.Contains("Отсутствует элемент 'requestId'.", Host.Error(Interface.GetError, handle));

			// With requestId present, status 2 is refused, whereas 1 and 0 are accepted in the
			// round tests.
			Assert.False(Parse(handle, string.Format(Answer, "<elnV01:requestId>1</elnV01:requestId>", 2)));
			Assert.Contains("Неизвестное значение элемента 'status'.2", Host.Error(Interface.GetError, handle));
		}
	}
}
