/*
 * Exposes the library to native callers through static methods that work on integer handles.
 * CreateObject registers a ClientEx in a shared list and returns its hash code as the handle;
 * every other method looks the object up by that handle and returns false when none matches. A
 * typical sequence is CreateObject, InitClient, one signing, encryption, sending or parsing call,
 * then GetResult or GetResponse, and DeleteObject last. From InitClient on, methods catch
 * exceptions, store the full text in Error and return false; GetError copies it out.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;
using System.Security.Cryptography.X509Certificates;
using System.Security;
using System.Security.Cryptography;
using GostCryptography.Gost_R3410;


namespace FssElnV2
{
	/// <summary>
	/// Интерфейс к объектам
	/// </summary>
	public class Interface
	{
		/// <summary>
		/// Shared by all threads and locked on every access; it keeps each ClientEx alive until
		/// DeleteObject removes it.
		/// </summary>
		private static readonly List<ClientEx> clients = new List<ClientEx>();

			/// <summary>
		/// Вернуть указатель на объект по HA
		/// </summary>
		/// <param name="handle"></param>
		/// <returns></returns>
		public static object HandleToObject(int handle)
		{
			// Scans the whole list and keeps the last object whose hash code equals the handle, so
			// with equal hashes the later-added client wins; any exception gives null.
			object t = null;
			try
			{
				lock (clients)
				{
					foreach (var item in clients)
					{
						if (item.GetHashCode() == handle)
						{
							t = item;
						}
					}
				}
			}
			catch (System.Exception)
			{}

			return t;
		}

		/// <summary>
		/// Создать объект Client
		/// </summary>
		/// <param name="pTypeObj"></param>
		/// <returns></returns>
		public static unsafe int CreateObject(char* pTypeObj)
		{
			// pTypeObj is read as a null-terminated UTF-16 string; only the name "Client" creates
			// an object, and any other name or an exception returns 0.
			var handle = 0;
			try
			{
				if (((new string(pTypeObj)) == "Client"))
				{
					var client = new ClientEx();
					if (client != null) {
						lock (clients) clients.Add(client);
						// The handle is the object's hash code, not a list index, so it stays the
						// same when other clients are removed.
						handle = client.GetHashCode();
					}
				}
			}
			catch (System.Exception)
			{}
			return handle;
		}

		/// <summary>
		/// Удалить объект с HA
		/// </summary>
		/// <param name="handle"></param>
		public static void DeleteObject(int handle)
		{
			// Only ClientEx entries are removed; the forced collection runs after the list lock
			// has been released.
			var obj = HandleToObject(handle);
			if (obj != null) {
				try
				{
					if (obj.GetType() == typeof(ClientEx))
					{
						lock (clients) clients.Remove(obj as ClientEx);
						GC.Collect();
					}
				}
				catch (System.Exception)
				{}
			}
		}

		/// <summary>
		/// Вернуть ошибку в строковый буфер
		/// </summary>
		/// <param name="handle"></param>
		/// <param name="buffer"></param>
		/// <param name="bufferSize"></param>
		/// <returns></returns>
		public static int GetError(int handle, IntPtr buffer, int bufferSize)
		{
			// Returns the full error length in characters even when the buffer is smaller, so a
			// caller can pass a null buffer first to learn the size. For example, a 120-character
			// error with bufferSize 50 copies 50 UTF-16 characters and returns 120. No terminating
			// null is written, and a failed copy still returns the length.
			var res = 0;
			var obj = HandleToObject(handle);
			if (obj != null) {
				try
				{
					if (obj.GetType() == typeof(ClientEx))
					{
						var client = obj as ClientEx;
						res = client.Error.Length;
						if (buffer != IntPtr.Zero && bufferSize > 0) 
							System.Runtime.InteropServices.Marshal.Copy(client.Error.ToCharArray(), 0, buffer, Math.Min(bufferSize, client.Error.Length));
					}
				}
				catch (System.Exception)
				{}
			}

			return (res);
		}

		/// <summary>
		/// Инициализировать настройки
		/// </summary>
		/// <param name="handle"></param>
		/// <param name="uriEndpoint"></param>
		/// <returns></returns>
		public static unsafe bool InitClient(int handle, char* uriEndpoint)
		{
			// Only stores the endpoint; nothing is contacted until GetPrivateLNData or
			// PrParseReestrFile sends. Earlier output and error are left as they were.
			var client = HandleToObject(handle) as ClientEx;
			if (client == null)
				return false;

			try
			{
				client.UriEndpoint = new string(uriEndpoint);
			}
			catch (System.Exception e)
			{
				client.Error = e.ToString();
				return false;
			}

			return true;
		}



		/// <summary>
		/// Вернуть ответ
		/// </summary>
		/// <param name="handle"></param>
		/// <param name="status"></param>
		/// <param name="buffer"></param>
		/// <param name="bufferSize"></param>
		/// <param name="bufferReqId"></param>
		/// <param name="bufferReqIdSize"></param>
		/// <returns></returns>
		public static unsafe bool GetResponse(int handle, int* status, IntPtr buffer, int* bufferSize, IntPtr bufferReqId, int* bufferReqIdSize)
		{
			var client = HandleToObject(handle) as ClientEx;
			if (client == null)
				return false;

			try
			{
				// A null size pointer or status pointer throws, so the call returns false with
				// that message in Error; the text buffers themselves may be null.
				if (bufferSize == null) 
					throw new System.Exception("Неверный указатель 'bufferSize'");

				if (bufferReqIdSize == null)
					throw new System.Exception("Неверный указатель 'bufferReqIdSize'");

				if (status == null)
					throw new System.Exception("Неверный указатель 'status'");

				// bufferSize is in-out: on entry it gives the capacity in characters, and on
				// return it holds the full length of the stored text. For example, capacity 100
				// with a 250-character response copies 100 characters and sets *bufferSize to 250.
				var capacity = *bufferSize;
				*bufferSize = client.ResponseXml.Length;
				// A null buffer only reports the length, and a zero-length response skips the
				// copy.
				if (buffer.ToPointer() != null && *bufferSize > 0) 
					System.Runtime.InteropServices.Marshal.Copy(client.ResponseXml.ToCharArray(), 0, buffer, Math.Min(capacity, *bufferSize));

				// The request id follows the same size rule. Status is written last, so a failed
				// copy leaves it untouched.
				var capacityReqId = *bufferReqIdSize;
				*bufferReqIdSize = client.ResponseReqId.Length;
				if (bufferReqId.ToPointer() != null && *bufferReqIdSize > 0)
					System.Runtime.InteropServices.Marshal.Copy(client.ResponseReqId.ToCharArray(), 0, bufferReqId, Math.Min(capacityReqId, *bufferReqIdSize));

				*status = client.ResponseStatus;
			}
			catch (System.Exception e)
			{
				client.Error = e.ToString();
				return false;
			}

			return true;
		}
		
		
		
		/// <summary>
		/// Зашифровать XML документ
		/// </summary>
		/// <param name="handle"></param>
		/// <param name="xmlFile"></param>
		/// <param name="certFssContext"></param>
		/// <returns></returns>
		/// <exception cref="System.Exception"></exception>
		public static unsafe bool Encrypt(int handle, char* xmlFile, IntPtr certFssContext)
		{
			var client = HandleToObject(handle) as ClientEx;
			if (client == null)
				return false;

			try
			{
				// Clear drops any earlier result and error before the new attempt, so GetResult
				// afterward returns only this call's output.
				client.Clear();

				var xmlDocument = new XmlDocument();
				xmlDocument.LoadXml(new string(xmlFile));

				// The certificate is built from a native certificate context pointer supplied by
				// the caller.
				var certificateFss = new X509Certificate2(certFssContext);
				if (certificateFss == null) {
					new System.Exception("Неверный указатель на объект сертификата");
				}


				var request = new Request();
				// The document as it stands after Request.Encrypt is serialized into ResultXml for
				// GetResult.
				request.Encrypt(xmlDocument, certificateFss);
				client.ResultXml = xmlDocument.OuterXml;
			}
			catch (System.Exception e)
			{
				client.Error = e.ToString();
				return false;
			}
			return true;
		}
		
		
		
		/// <summary>
		/// Обработать запрос на получение прикладных данных ЭЛН
		/// </summary>
		/// <param name="handle"></param>
		/// <param name="xmlFile"></param>
		/// <param name="certInsurerContext"></param>
		/// <param name="certEncryptResponseContext"></param>
		/// <param name="pchMchdId"></param>
		/// <returns></returns>
		public static unsafe bool SignLN(int handle, char* xmlFile, IntPtr certInsurerContext, IntPtr certEncryptResponseContext, char* pchMchdId)
		{
			var client = HandleToObject(handle) as ClientEx;
			if (client == null)
				return false;

			try
			{
				client.Clear();

				var xmlDocument = new XmlDocument();
				xmlDocument.LoadXml(new string(xmlFile));

				var nsmgr = new XmlNamespaceManager(xmlDocument.NameTable);
				nsmgr.AddNamespace("ins",   Namespaces.ins);

				// The request element may sit inside an envelope or any other wrapper; the first
				// getPrivateLNDataRequest in the ins namespace is taken.
				var xmlElementRequest = xmlDocument.SelectSingleNode("//ins:getPrivateLNDataRequest", nsmgr) as XmlElement;
				if (xmlElementRequest == null)
					throw new System.Exception("Отсутствует элемент 'getPrivateLNDataRequest'");



				// Reloading from the element's own XML makes it the document root, so everything
				// around it is dropped before signing.
				xmlDocument.LoadXml(xmlElementRequest.OuterXml);
				
				var certificateInsurer = new X509Certificate2(certInsurerContext);
				if (certificateInsurer == null)
					new System.Exception("Неверный указатель на объект сертификата");

				var certificateEncryptResponse = new X509Certificate2(certEncryptResponseContext);
				if (certificateEncryptResponse == null)
					new System.Exception("Неверный указатель на объект сертификата");


				var request = new Request();
				// The response-encryption certificate and the mchd id string are passed through
				// unchanged, and the signed document is then serialized into ResultXml.
				request.SignLN(xmlDocument, certificateInsurer, certificateEncryptResponse, new string(pchMchdId));

				client.ResultXml = xmlDocument.OuterXml;
			}
			catch (System.Exception e)
			{
				client.Error = e.ToString();
				return false;
			}
			return true;
		}
		
		
		
		/// <summary>
		/// Обработать запрос на получение прикладных данных ЭЛН (v02), c использованием(контейнера) GOST R 34.10-2012 256 bit
		/// </summary>
		/// <param name="handle"></param>
		/// <param name="xmlFile"></param>
		/// <param name="pchInsurerContainerName"></param>
		/// <param name="pchInsurerPassword"></param>
		/// <param name="certEncryptResponseContext"></param>
		/// <param name="pchMchdId"></param>
		/// <returns></returns>
		/// <exception cref="System.Exception"></exception>
		public static unsafe bool SignLN2(int handle, char* xmlFile, char* pchInsurerContainerName, char* pchInsurerPassword, IntPtr certEncryptResponseContext, char* pchMchdId)
		{
			var client = HandleToObject(handle) as ClientEx;
			if (client == null)
				return false;

			try
			{
				client.Clear();

				var xmlDocument = new XmlDocument();
				xmlDocument.LoadXml(new string(xmlFile));

				var nsmgr = new XmlNamespaceManager(xmlDocument.NameTable);
				nsmgr.AddNamespace("ins", Namespaces.ins);

				var xmlElementRequest = xmlDocument.SelectSingleNode("//ins:getPrivateLNDataRequest", nsmgr) as XmlElement;
				if (xmlElementRequest == null)
					throw new System.Exception("Отсутствует элемент 'getPrivateLNDataRequest'");



				xmlDocument.LoadXml(xmlElementRequest.OuterXml);

				// Same extraction as SignLN, but the insurer's key comes from a named key
				// container opened with a password instead of from a certificate context.
				var containerName = new string(pchInsurerContainerName);
				if (!containerName.Any())
					new System.Exception("Неверный параметр. Пустая строка имени котейнера");

				var password = new string(pchInsurerPassword);


				var certificateEncryptResponse = new X509Certificate2(certEncryptResponseContext);
				if (certificateEncryptResponse == null)
					new System.Exception("Неверный указатель на объект сертификата");


				var request = new Request();
				// The password is copied character by character into a SecureString, which is made
				// read-only before the container is opened and disposed when signing ends.
				using (var secureString = new SecureString())
				{
					var param = new CspParameters
					{
						KeyContainerName = containerName,
						ProviderType = 80,
						KeyPassword = secureString
					};

					Array.ForEach(password.ToArray(), param.KeyPassword.AppendChar);
					param.KeyPassword.MakeReadOnly();

					// The certificate is taken from the opened key, and signing happens inside
					// this using block, so the key stays open while Request.SignLN uses it.
					using (var asymmetricAlgorithm = new Gost_R3410_2012_256_AsymmetricAlgorithm(param))
					{
						var certificateInsurer = X509CertificateHelper.GetCertificate(asymmetricAlgorithm, true);
						if (certificateInsurer == null)
							new System.Exception("Неверный указатель на объект сертификата");

						request.SignLN(xmlDocument, certificateInsurer, certificateEncryptResponse, new string(pchMchdId));
					}
				}

				client.ResultXml = xmlDocument.OuterXml;
			}
			catch (System.Exception e)
			{
				client.Error = e.ToString();
				return false;
			}
			return true;
		}



		/// <summary>
		/// Обработать реестр
		/// </summary>
		/// <param name="handle"></param>
		/// <param name="xmlFile"></param>
		/// <param name="pRegNum"></param>
		/// <param name="certInsurerContext"></param>
		/// <param name="certChiefContext"></param>
		/// <param name="certifAccountantContext"></param>
		/// <param name="certEncryptResponseContext"></param>
		/// <param name="pchMchdId"></param>
		/// <returns></returns>
		public static unsafe bool SignReestr(int handle, char* xmlFile, 
		                                        char* pRegNum, 
		                                        IntPtr certInsurerContext,
		                                        IntPtr certChiefContext,
		                                        IntPtr certifAccountantContext,
		                                        IntPtr certEncryptResponseContext,
		                                        char* pchMchdId)
		{
			var client = HandleToObject(handle) as ClientEx;
			if (client == null)
				return false;

			try
			{
				client.Clear();

				// Four certificates come from native contexts: insurer, chief, accountant and the
				// one for response encryption. They are built before the XML is parsed.
				var certificateInsurer = new X509Certificate2(certInsurerContext);
				if (certificateInsurer == null)
					new System.Exception("Неверный указатель на объект сертификата 'Insurer'");
				
				var certificateChief = new X509Certificate2(certChiefContext);
				if (certificateChief == null)
					new System.Exception("Неверный указатель на объект сертификата 'Chief'");
				
				var certificateAccountant = new X509Certificate2(certifAccountantContext);
				if (certificateAccountant == null)
					new System.Exception("Неверный указатель на объект сертификата 'Accountant'");

				var certificateEncryptResponse = new X509Certificate2(certEncryptResponseContext);
				if (certificateEncryptResponse == null)
					new System.Exception("Неверный указатель на объект сертификата");





				var xmlDocument = new XmlDocument();
				// Unlike SignLN, the whole input document is kept and no element is extracted.
				xmlDocument.LoadXml(new string(xmlFile));


				
				var registrationNumber = new string(pRegNum);
				// An empty registration number throws, so the call returns false with that message
				// in Error.
				if (!registrationNumber.Any())
					throw new System.Exception("Отсутствует регистрационный номер ФСС");

				

				var request = new Request();
				request.SignReestr(xmlDocument, registrationNumber, 
								   certificateInsurer,
								   certificateChief,
								   certificateAccountant,
								   certificateEncryptResponse,
								   new string(pchMchdId));

				client.ResultXml = xmlDocument.OuterXml;
			}
			catch (System.Exception e)
			{
				client.Error = e.ToString();
				return false;
			}
			return true;
		}
		
		
		
		/// <summary>
		/// Container-based variant of SignReestr: the insurer key is opened from a named container
		/// with a password, and its certificate stands in for insurer, chief and accountant alike.
		/// </summary>
		public static unsafe bool SignReestr2(int handle, char* xmlFile, 
		                                        char* pRegNum, 
		                                        char* pchInsurerContainerName, 
		                                        char* pchInsurerPassword,
		                                        IntPtr certEncryptResponseContext,
		                                        char* pchMchdId)
		{
			var client = HandleToObject(handle) as ClientEx;
			if (client == null)
				return false;

			try
			{
				client.Clear();


				var xmlDocument = new XmlDocument();
				xmlDocument.LoadXml(new string(xmlFile));


				
				var registrationNumber = new string(pRegNum);
				if (!registrationNumber.Any())
					throw new System.Exception("Отсутствует регистрационный номер ФСС");


				var containerName = new string(pchInsurerContainerName);
				if (!containerName.Any())
					new System.Exception("Неверный параметр. Пустая строка имени котейнера");

				var password = new string(pchInsurerPassword);


				var certificateEncryptResponse = new X509Certificate2(certEncryptResponseContext);
				if (certificateEncryptResponse == null)
					new System.Exception("Неверный указатель на объект сертификата");


				var request = new Request();

				using (var secureString = new SecureString())
				{
					var param = new CspParameters
					{
						KeyContainerName = containerName,
						ProviderType = 80,
						KeyPassword = secureString,
					};

					Array.ForEach(password.ToArray(), param.KeyPassword.AppendChar);
					param.KeyPassword.MakeReadOnly();

					using (var asymmetricAlgorithm = new Gost_R3410_2012_256_AsymmetricAlgorithm(param))
					{
						var certificateInsurer = X509CertificateHelper.GetCertificate(asymmetricAlgorithm, true);
						if (certificateInsurer == null)
							new System.Exception("Неверный указатель на объект сертификата");

						request.SignReestr(xmlDocument, registrationNumber, 
										   certificateInsurer,
										   certificateInsurer,
										   certificateInsurer,
										   certificateEncryptResponse,
										   new string(pchMchdId));
					}
				}

				client.ResultXml = xmlDocument.OuterXml;
			}
			catch (System.Exception e)
			{
				client.Error = e.ToString();
				return false;
			}
			return true;
		}



		/// <summary>
		/// Вернуть результат
		/// </summary>
		/// <param name="handle"></param>
		/// <param name="buffer"></param>
		/// <param name="bufferSize"></param>
		/// <returns></returns>
		public static unsafe bool GetResult(int handle, IntPtr buffer, int* bufferSize)
		{
			var client = HandleToObject(handle) as ClientEx;
			if (client == null)
				return false;

			try
			{
				if (bufferSize == null) 
					throw new System.Exception("Неверный указатель 'bufferSize'");

				// Same in-out size rule as GetResponse: capacity goes in, the full ResultXml
				// length comes out, and at most the capacity is copied in UTF-16 characters.
				var capacity = *bufferSize;
				*bufferSize = client.ResultXml.Length;
				if (buffer.ToPointer() != null && *bufferSize > 0) 
					System.Runtime.InteropServices.Marshal.Copy(client.ResultXml.ToCharArray(), 0, buffer, Math.Min(capacity, *bufferSize));
			}
			catch (System.Exception e)
			{
				client.Error = e.ToString();
				return false;
			}

			return true;
		}



		/// <summary>
		/// запрос ЭЛН
		/// </summary>
		/// <param name="handle"></param>
		/// <param name="xmlFile"></param>
		/// <returns></returns>
		public static unsafe bool GetPrivateLNData(int handle, char* xmlFile)
		{
			var client = HandleToObject(handle) as ClientEx;
			if (client == null)
				return false;

			try
			{
				// The document is sent as given, so UriEndpoint must already be set through
				// InitClient. The raw reply is stored for GetResponse without being decrypted or
				// parsed.
				client.Clear();

				var xmlDocument = new XmlDocument();
				xmlDocument.LoadXml(new string(xmlFile));

				var response = client.GetPrivateLNData(xmlDocument);

				client.ResponseXml = response.XmlDocument.OuterXml;
			}
			catch (System.Exception e)
			{
				client.Error = e.ToString();
				return false;
			}
			return true;
		}



		/// <summary>
		/// запрос на проверку, загрузка и регистрация оригинала реестра для сдачи на бумажных носителях
		/// </summary>
		/// <param name="handle"></param>
		/// <param name="xmlFile"></param>
		/// <returns></returns>
		public static unsafe bool PrParseReestrFile(int handle, char* xmlFile)
		{
			var client = HandleToObject(handle) as ClientEx;
			if (client == null)
				return false;

			try
			{
				client.Clear();

				var xmlDocument = new XmlDocument();
				xmlDocument.LoadXml(new string(xmlFile));

				// Works like GetPrivateLNData with the register-processing SOAP action; an HTTP
				// error status or a SOAP Fault ends up in Error.
				var response = client.PrParseReestrFile(xmlDocument);

				client.ResponseXml = response.XmlDocument.OuterXml;
			}
			catch (System.Exception e)
			{
				client.Error = e.ToString();
				return false;
			}
			return true;
		}


	
		/// <summary>
		/// Расшифровать ответ
		/// </summary>
		/// <param name="handle"></param>
		/// <param name="xmlFile"></param>
		/// <param name="certInsurerContext"></param>
		/// <returns></returns>
		public static unsafe bool ParseResponse(int handle, char* xmlFile, IntPtr certInsurerContext)
		{
			var client = HandleToObject(handle) as ClientEx;
			if (client == null)
				return false;

			try
			{
				client.Clear();

				// This certificate's private key is used by Response.Parse to decrypt the reply.
				var certificateInsurer = new X509Certificate2(certInsurerContext);
				if (certificateInsurer == null)
					new System.Exception("Неверный указатель на объект сертификата 'Insurer'");



				var xmlDocument = new XmlDocument();
				xmlDocument.LoadXml(new string(xmlFile));

				// Response.Parse decrypts the document in place, checks for a SOAP Fault and reads
				// requestId and status; the decrypted XML, the id and the status are then stored
				// for GetResponse.
				var response = new Response(xmlDocument);
				response.Parse(certificateInsurer);

				client.ResponseXml = response.XmlDocument.OuterXml;
				client.ResponseReqId = response.RequestID;
				client.ResponseStatus = response.Status;
			}
			catch (System.Exception e)
			{
				client.Error = e.ToString();
				return false;
			}
			return true;
		}
    }
}
