/*
 * Exposes a handle-based signing API over a static registry of ClientEx objects.
 * CreateObject("Client") builds a client, stores it in the shared list under a lock and returns
 * its hash code as the handle; every later call resolves that handle back to the client. A caller
 * creates a client, calls Sign, then reads the signed XML with GetResult or the failure text with
 * GetError, and finally calls DeleteObject. Sign loads the XML, builds a GOST R 34.10-2012
 * certificate from a key container, computes an XAdES-T signature against the given TSA URL, and
 * stores the signed document on the client.
 */
using System;
using System.Runtime.InteropServices;
using System.Collections.Generic;
using System.Linq;
using System.Security;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Xml;
using System.Xml.Serialization;
using GostCryptography.Config;
using GostCryptography.Gost_R3410;
using Xades;

namespace Xades.Adapter
{
	public class Adapter
	{
		/// <summary>
		/// Shared by all entry points; each access is wrapped in a lock on this list.
		/// </summary>
		static readonly List<ClientEx> clients = new List<ClientEx>();
		
		/// <summary>
		/// Scans the whole list and returns the last client whose hash code equals the handle, or
		/// null when none matches or the scan throws.
		/// </summary>
		public static object HandleToObject(int handle)
		{
			object obj = null;
			try
			{
				lock (clients)
				{
					foreach (ClientEx client in clients)
					{
						if (client.GetHashCode() == handle)
						{
							obj = client;
						}
					}
				}
			}
			catch (Exception e) {}
			return obj;
		}
		
		/// <summary>
		/// Reads a null-terminated UTF-16 string; only "Client" creates an object, and any other
		/// type or failure returns 0.
		/// </summary>
		public static unsafe int CreateObject(char * pTypeObj)
		{
			int resHandle = 0;
			try
			{
				string typeObj = new string(pTypeObj);
				
				if (typeObj == "Client")
				{
					ClientEx client = new ClientEx();
					if (client != null)
					{
						lock (clients) clients.Add(client);
						resHandle = client.GetHashCode();
					}
				}
			}
			catch (Exception e) {}
			return resHandle;
		}

		/// <summary>
		/// Unknown handles are ignored; a found client is removed from the registry.
		/// </summary>
		public static void DeleteObject(int handle)
		{
			object obj = HandleToObject(handle);
			if (obj != null)
			{
				try
				{
					if (obj.GetType() == typeof(ClientEx))
					{
						lock (clients) clients.Remove((ClientEx)obj);
						GC.Collect();
					}
				}
				catch (Exception e) {}
			}
		}

		/// <summary>
		/// Returns the full error length in chars even when the buffer is smaller or absent, so a
		/// call with a zero buffer can size the buffer. With a 50-char error and bufferSize 20, 20
		/// chars are copied, no terminator is added, and 50 is returned.
		/// </summary>
		public static int GetError(int handle, IntPtr buffer, int bufferSize)
		{
			int error = 0;
			object obj = HandleToObject(handle);
			if (obj != null)
			{
				try
				{
					if (obj.GetType() == typeof(ClientEx))
					{
						ClientEx client = (ClientEx)obj;
						error = client.Error.Length;
						if ((buffer != IntPtr.Zero) && (bufferSize > 0))
							Marshal.Copy(client.Error.ToCharArray(), 0, buffer, Math.Min(bufferSize, client.Error.Length));
					}
				}
				catch (Exception e) {}
			}
			return error;
		}
		
		/// <summary>
		/// Succeeds only when the handle resolves to a registered client.
		/// </summary>
		public static bool InitClient(int handle)
		{
			object obj = HandleToObject(handle);
			
			if (obj == null || obj.GetType() != typeof(ClientEx))
				return false;
			else
				return true;
		}
		
		/// <summary>
		/// Only the password may be empty. Any exception, including these checks, is stored as the
		/// client's Error text and reported as false.
		/// </summary>
		public static unsafe bool Sign(
			int handle, 
			char * pchXmlFile, 
			char * pchTsaUrl, 
			char* pchContainerName, 
			char* pchPassword)
		{
			ClientEx client = HandleToObject(handle) as ClientEx;
			if (client == null)
				return false;
			
			try
			{
				//Data
				string xmlFile = new string(pchXmlFile);
				if (!xmlFile.Any()) throw new Exception("Неверный параметр. Пустая строка xml документа");
				string tsaUrl = new string(pchTsaUrl);
				if (!tsaUrl.Any()) throw new Exception("Неверный параметр. Пустой адрес TSA");
				string containerName = new string(pchContainerName);
				if (!containerName.Any()) throw new Exception("Неверный параметр. Пустая строка имени котейнера");
				string password = new string(pchPassword);
				client.Sign(xmlFile, tsaUrl, containerName, password);
			}
			catch (Exception e)
			{
				client.Error = e.ToString();
				return false;
			}
			return true;
		}
		
		/// <summary>
		/// bufferSize holds the capacity on input and the result length on output. With capacity
		/// 100 and a 300-char result, 100 chars are copied and *bufferSize becomes 300.
		/// </summary>
		public static unsafe bool GetResult(int handle, IntPtr buffer, int * bufferSize)
		{
			ClientEx client = HandleToObject(handle) as ClientEx;
			if (client == null)
				return false;
			
			try
			{
				if (bufferSize == null) throw new Exception("Неверный указатель 'bufferSize'");
				
				int capacity = *bufferSize;
				*bufferSize = client.ResultXml.Length;
				if ((buffer.ToPointer() != null) && (*bufferSize > 0))
					Marshal.Copy(client.ResultXml.ToCharArray(), 0, buffer, Math.Min(capacity, *bufferSize));
			}
			catch (Exception e)
			{
				client.Error = e.ToString();
				return false;
			}
			return true;
		}
	}
	
	/// <summary>
	/// Keeps the outcome of the most recent Sign call for one handle.
	/// </summary>
	class ClientEx
	{
		public string Error = "";
		public string ResultXml = "";
		
		public void Clear()
		{
			Error = "";
			ResultXml = "";
		}
		
		public void Sign(
			string xmlFile,
			string tsaUrl, 
			string containerName, 
			string password)
		{
			// Clears the previous run's output, so a failed Sign leaves no stale result or error
			// text.
			Clear();
			
			GostCryptoConfig.Initialize();
			
			XmlDocument xmlDocument = new XmlDocument();
			xmlDocument.LoadXml(xmlFile);
			
			// Создаем параметры для загрузки закрытого ключа из контейнера.
			using (SecureString securePassword = new SecureString())
			{
				CspParameters csp = new CspParameters
				{
					KeyContainerName = containerName,
					ProviderType = 80,
					KeyPassword = securePassword // Защищенная строка пароля.
				};

				// Копируем пароль в защищенную строку пароля.
				Array.ForEach(password.ToArray(), csp.KeyPassword.AppendChar);
				// Locks the key password once all of its characters have been copied in.
				csp.KeyPassword.MakeReadOnly();

				
				// Создаем сертификат с закрытым ключом из контейнера.
				X509Certificate2 certificate = X509CertificateHelper.GetCertificate(
					new Gost_R3410_2012_256_AsymmetricAlgorithm(csp),
					signingCertificate: true);
				
				if (certificate == null)
					throw new Exception("Неверный указатель на объект сертификата");
				
				// Создаём подписчика.
				XadesTSignedXml xadesTSignedXml = new XadesTSignedXml(xmlDocument, tsaUrl);
				// Задаём криптопровайдер.
				xadesTSignedXml.CryptoProvider = new Implementations.GostCryptoProvider();

				// Вычисляем подпись.
				xadesTSignedXml.ComputeSignature(
					certificate: certificate,
					signatureLocationId: string.Empty); // Обязательно нужно передавать пустую строку.

				// Внедряем узел подписи в исходный XML-документ.
				xadesTSignedXml.InjectSignatureTo(xmlDocument);
			}
			
			// Reached only after injection succeeds, so a failed run leaves ResultXml empty.
			ResultXml = xmlDocument.OuterXml;
		}
	}
}
