/*
 * Sends SOAP requests over HTTP and wraps each reply in a Response. Both public calls post the
 * given XML document as UTF-8 text/xml to UriEndpoint and differ only in the SOAPAction header.
 * Both go through SendRequest, which blocks until the reply arrives, strips newlines, parses the
 * body and turns an HTTP error status into an exception. UriEndpoint must be set before the first
 * call.
 */
using System;
using System.Text;
using System.Xml;
using System.Xml.Serialization;
using System.Xml.Schema;
using System.Net.Http;
using System.Net.Http.Headers;




namespace FssElnV2
{
	public class Client
    {
		/// <summary>
		/// Target URL for every request; SendRequest reads it on each call, so a change affects
		/// only later requests.
		/// </summary>
		public string UriEndpoint;

		private readonly HttpClient httpClient;

		public Client()
		{
			// The handler goes through the configured proxy and sends the process's default
			// credentials; one HttpClient is kept for the life of the object.
			var httpClientHandler = new HttpClientHandler
			{
				UseProxy = true,
				UseDefaultCredentials = true
			};

			httpClient = new HttpClient(httpClientHandler);
		}


		/// <summary>
		/// Запрос прикладных данных ЭЛН
		/// </summary>
		/// <param name="xmlDocument"></param>
		/// <returns></returns>
		public Response GetPrivateLNData(XmlDocument xmlDocument)
		{
			return SendRequest(xmlDocument, "http://www.fss.ru/integration/ws/eln/ins/getPrivateLNData/v01");
		}

		/// <summary>
		/// Проверка, загрузка и регистрация оригинала реестра для сдачи на бумажных носителях
		/// </summary>
		/// <param name="xmlDocument"></param>
		/// <returns></returns>
		public Response PrParseReestrFile(XmlDocument xmlDocument)
		{
			return SendRequest(xmlDocument, "http://www.fss.ru/integration/ws/eln/ins/prParseReestrFile/v01");
		}




		private Response SendRequest(XmlDocument xmlDocument, string SOAPAction)
		{
			var requestMessage = new HttpRequestMessage(HttpMethod.Post, UriEndpoint);
			requestMessage.Headers.Add("SOAPAction", SOAPAction);
			requestMessage.Content = new StringContent(xmlDocument.OuterXml, Encoding.UTF8, "text/xml");

			// Blocks the calling thread on the async send, so the call is synchronous for the
			// caller.
			var httpResponseMessage = httpClient.SendAsync(requestMessage).Result;

			var xml = new XmlDocument();
			var content = httpResponseMessage.Content.ReadAsStringAsync().Result;
			// Every newline in the body is removed before parsing, including newlines inside text
			// values.
			RemoveEnters(ref content);
			xml.LoadXml(content);

			// The body is parsed before the status check, so a non-XML error body fails in
			// LoadXml. Otherwise a SOAP Fault is thrown with its text, and only without a fault
			// does the status code name become the message.
			if (!httpResponseMessage.IsSuccessStatusCode)
			{
				Response.ErrorChecking(xml);
				throw new System.Exception(httpResponseMessage.StatusCode.ToString());
			}

			return new Response
			{
				XmlDocument = xml
			};
		}

		private static void RemoveEnters(ref string value)
		{
			value = value.Replace("\n", "");
		}
	}
}
