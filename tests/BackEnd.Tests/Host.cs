/*
 * Sets up what the native host would provide for the tests. The static constructor makes a random
 * temp folder and points GOST_CONTAINERS at it. It then creates five certificates with key
 * containers and starts the TSA and FSS listeners on free loopback ports. The buffer helpers
 * follow the two-call protocol of the exported functions: ask for a length with a zero buffer,
 * allocate with AllocHGlobal, call again, read UTF-16 text, and free the memory in finally. Other
 * helpers check one-character buffers, handle lookup under concurrent changes, and XPath prefixes.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Security.Cryptography.X509Certificates;
using System.Threading.Tasks;
using System.Xml;
using GostCryptography;

namespace BackEnd.Tests
{
	/// <summary>
	/// Shape of the result getters. A zero buffer only asks for the length, and the int pointed to
	/// carries the capacity in and the length out, both counted in characters.
	/// </summary>
	public unsafe delegate bool ResultCall(int handle, IntPtr buffer, int* bufferSize);

	/// <summary>
	/// То, что делает нативный хост: контейнеры во временной папке, буферы из AllocHGlobal
	/// </summary>
	static unsafe class Host
	{
		public static readonly X509Certificate2 Insurer, Chief, Accountant, Fss, Signer;
		public static readonly string TsaUrl, FssUrl;

		static Host()
		{
			var folder = Path.Combine(Path.GetTempPath(), "gost-" + Guid.NewGuid().ToString("N"));
			Environment.SetEnvironmentVariable("GOST_CONTAINERS", folder);
			// The folder and all its contents are deleted when the process exits.
			AppDomain.CurrentDomain.ProcessExit += (sender, e) => Directory.Delete(folder, true);
			Insurer = Create("insurer", "", "CN=Страхователь");
			Chief = Create("chief", "", "CN=Руководитель");
			Accountant = Create("accountant", "", "CN=Бухгалтер");
			Fss = Create("fss", "", "CN=ФСС");
			// Signer is the only container created with a password. The tests open it by name with
			// 1234 and expect 0000 to be refused.
			Signer = Create("signer", "1234", "CN=Подписант");
			TsaUrl = Started(Hosts.Tsa.Start);
			FssUrl = Started(prefix => Hosts.Fss.Start(prefix, "fss"));
		}

		static X509Certificate2 Create(string name, string password, string subject)
		{
			return X509CertificateLoader.LoadCertificate(KeyContainer.Create(name, password, subject));
		}

		/// <summary>
		/// Префикс на свободном порту loopback
		/// </summary>
		public static string FreePrefix()
		{
			// Port 0 lets the OS pick a free port. The listener is stopped at once, so the port is
			// only known to be free at this moment, and another process may take it before the
			// caller binds it.
			var listener = new TcpListener(IPAddress.Loopback, 0);
			listener.Start();
			var port = ((IPEndPoint)listener.LocalEndpoint).Port;
			listener.Stop();
			return $"http://127.0.0.1:{port}/";
		}

		/// <summary>
		/// Запустить заглушку на свободном порту; если порт успел занять другой процесс — на другом
		/// </summary>
		static string Started(Func<string, HttpListener> start)
		{
			// At most five prefixes are tried. An HttpListenerException on the fifth attempt is
			// not caught and leaves the static constructor.
			for (var attempt = 1; ; attempt++)
			{
				var prefix = FreePrefix();
				try
				{
					start(prefix);
					return prefix;
				}
				catch (HttpListenerException) when (attempt < 5)
				{
				}
			}
		}

		public static string Result(ResultCall getResult, int handle)
		{
			int size = 0;
			// A false first call means there is no result, so null is returned without allocating.
			if (!getResult(handle, IntPtr.Zero, &size))
				return null;
			// The length is in characters, so the buffer gets two bytes per character plus two for
			// a terminator: a 10-character result gets 22 bytes.
			var buffer = Marshal.AllocHGlobal(size * 2 + 2);
			try
			{
				getResult(handle, buffer, &size);
				// Exactly size characters are read back, so the terminator is not relied on.
				return Marshal.PtrToStringUni(buffer, size);
			}
			finally
			{
				Marshal.FreeHGlobal(buffer);
			}
		}

		/// <summary>
		/// Буфер на один символ: копируется один символ, а размер сообщает всю длину
		/// </summary>
		public static bool Fits(ResultCall getResult, int handle)
		{
			int size = 0, capacity = 1;
			getResult(handle, IntPtr.Zero, &size);
			// The buffer is large enough for the full length, but the capacity passed is one
			// character.
			var buffer = Marshal.AllocHGlobal(size * 2);
			try
			{
				var bytes = new Span<byte>((void*)buffer, size * 2);
				// Every byte starts as 0xFF, so any write past the first character shows up.
				bytes.Fill(0xFF);
				// Passes only if the call succeeds, reports the full length through capacity, and
				// leaves everything from byte 2 onward untouched. For a 5-character result, bytes
				// 2 to 9 must still be 0xFF.
				return getResult(handle, buffer, &capacity) && capacity == size && bytes.Slice(2).IndexOfAnyExcept((byte)0xFF) < 0;
			}
			finally
			{
				Marshal.FreeHGlobal(buffer);
			}
		}

		/// <summary>
		/// Другой поток создаёт и удаляет клиентов, пока этот ищет свой
		/// </summary>
		public static bool FoundWhileOthersChange(Func<int> create, Action<int> delete, Func<int, object> find)
		{
			var handle = create();
			// A pool thread runs two hundred create-delete pairs. Meanwhile the loop below keeps
			// looking up the first handle, and a single null lookup makes the result false.
			var others = Task.Run(() => { for (var i = 0; i < 200; i++) delete(create()); });
			var found = true;
			while (!others.IsCompleted)
				found &= find(handle) != null;
			delete(handle);
			return found;
		}

		public static string Error(Func<int, IntPtr, int, int> getError, int handle)
		{
			// Unlike Result, the error getter takes its capacity by value and returns the length.
			// A call with zero capacity only measures.
			var length = getError(handle, IntPtr.Zero, 0);
			var buffer = Marshal.AllocHGlobal(length * 2 + 2);
			try
			{
				// The capacity is length plus one so the terminator fits in the length*2+2 bytes
				// allocated.
				getError(handle, buffer, length + 1);
				return Marshal.PtrToStringUni(buffer, length);
			}
			finally
			{
				Marshal.FreeHGlobal(buffer);
			}
		}

		/// <summary>
		/// Prefixes for the XPath queries in SigningTests and XadesTests. The xades prefix is the
		/// namespace the XAdES signature is written in.
		/// </summary>
		public static XmlNamespaceManager Namespaces(XmlDocument document)
		{
			var nsmgr = new XmlNamespaceManager(document.NameTable);
			nsmgr.AddNamespace("soapenv", "http://schemas.xmlsoap.org/soap/envelope/");
			nsmgr.AddNamespace("ds", "http://www.w3.org/2000/09/xmldsig#");
			nsmgr.AddNamespace("wsse", "http://docs.oasis-open.org/wss/2004/01/oasis-200401-wss-wssecurity-secext-1.0.xsd");
			nsmgr.AddNamespace("xenc", "http://www.w3.org/2001/04/xmlenc#");
			nsmgr.AddNamespace("ins", "http://www.fss.ru/integration/types/eln/ins/v01");
			nsmgr.AddNamespace("xades", "http://uri.etsi.org/01903/v1.3.2#");
			return nsmgr;
		}
	}
}
