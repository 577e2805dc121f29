// Пример хоста: подписать XML-файл XAdES-T.  XadesSign ФАЙЛ.xml URL_TSA КОНТЕЙНЕР ПАРОЛЬ
using System;
using System.IO;
using System.Runtime.InteropServices;
using Xades.Adapter;

// Reads the XML file named by the first argument and asks an adapter object, created as "Client"
// and initialised, to sign it with the TSA URL, container name and password. It prints the result
// or the error text, deletes the object, and exits with 0 or 1.
unsafe
{
	int handle;
	fixed (char* type = "Client")
		handle = Adapter.CreateObject(type);
	Adapter.InitClient(handle);
	bool signed;
	fixed (char* xml = File.ReadAllText(args[0]))
	fixed (char* tsa = args[1])
	fixed (char* container = args[2])
	fixed (char* password = args[3])
		signed = Adapter.Sign(handle, xml, tsa, container, password);
	if (signed)
	{
		int size = 0;
		// A zero pointer asks only for the length; size counts UTF-16 characters, so the buffer
		// takes two bytes per character.
		Adapter.GetResult(handle, IntPtr.Zero, &size);
		var buffer = Marshal.AllocHGlobal(size * 2);
		Adapter.GetResult(handle, buffer, &size);
		Console.WriteLine(Marshal.PtrToStringUni(buffer, size));
		Marshal.FreeHGlobal(buffer);
	}
	else
	{
		var length = Adapter.GetError(handle, IntPtr.Zero, 0);
		var buffer = Marshal.AllocHGlobal(length * 2);
		Adapter.GetError(handle, buffer, length);
		Console.Error.WriteLine(Marshal.PtrToStringUni(buffer, length));
		Marshal.FreeHGlobal(buffer);
	}
	Adapter.DeleteObject(handle);
	return signed ? 0 : 1;
}
