/*
 * Holds the namespace URIs that XPath queries and decryption register under prefixes: SOAP
 * envelope, XML Signature, WS-Security, WS-Security utility, XML Encryption and the service's own
 * schemas. The fields are static and writable.
 */
namespace FssElnV2
{
	public class Namespaces
    {
		public Namespaces()
		{}
		

		
		public static string NsEnvelope = @"http://schemas.xmlsoap.org/soap/envelope/";
		public static string NsdDs = @"http://www.w3.org/2000/09/xmldsig#";
		public static string NsWsse = @"http://docs.oasis-open.org/wss/2004/01/oasis-200401-wss-wssecurity-secext-1.0.xsd";
		public static string NsWsu = @"http://docs.oasis-open.org/wss/2004/01/oasis-200401-wss-wssecurity-utility-1.0.xsd";
		public static string NsEnc = @"http://www.w3.org/2001/04/xmlenc#";
		public static string NsOkv = @"http://ws.fss.ru/services/okvedconfirm";


		public static string ins = @"http://www.fss.ru/integration/types/eln/ins/v01";
		public static string elnV01 = @"http://www.fss.ru/integration/types/eln/v01";

	}
}
