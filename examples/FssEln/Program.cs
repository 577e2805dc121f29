// Пример хоста: запрос getPrivateLNData к ФСС.  FssEln URL_ФСС ЗАПРОС.xml СТРАХОВАТЕЛЬ.cer ФСС.cer
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.Cryptography.X509Certificates;
using FssElnV2;

// Runs one getPrivateLNData exchange through the native Interface. A Client object is initialised
// with the URL, then SignLN, Encrypt, GetPrivateLNData and ParseResponse are called in turn, and
// each later step takes the text the previous one left in the object. Result and Response read
// that text in two calls, the first asking only for its length in UTF-16 characters. The done flag
// stops the chain at the first false, after which GetError's text is printed and the exit code is
// 1.
unsafe
{
	using var insurerCertificate = X509CertificateLoader.LoadCertificateFromFile(args[2]);
	using var fssCertificate = X509CertificateLoader.LoadCertificateFromFile(args[3]);
	// The raw handles are handed to native code, so the using declarations above must keep both
	// certificates alive until the method returns.
	var insurer = insurerCertificate.Handle;
	var fss = fssCertificate.Handle;
	int handle;
	fixed (char* type = "Client")
		handle = Interface.CreateObject(type);

	string Result()
	{
		int size = 0;
		Interface.GetResult(handle, IntPtr.Zero, &size);
		// size counts UTF-16 characters, so each takes two bytes: a size of 500 gives a 1000-byte
		// buffer, which PtrToStringUni then reads back as 500 characters.
		var buffer = Marshal.AllocHGlobal(size * 2);
		Interface.GetResult(handle, buffer, &size);
		var text = Marshal.PtrToStringUni(buffer, size);
		Marshal.FreeHGlobal(buffer);
		return text;
	}

	(string Xml, int Status, string RequestId) Response()
	{
		int status, size = 0, requestIdSize = 0;
		Interface.GetResponse(handle, &status, IntPtr.Zero, &size, IntPtr.Zero, &requestIdSize);
		var buffer = Marshal.AllocHGlobal(size * 2);
		var requestId = Marshal.AllocHGlobal(requestIdSize * 2);
		Interface.GetResponse(handle, &status, buffer, &size, requestId, &requestIdSize);
		var answer = (Marshal.PtrToStringUni(buffer, size), status, Marshal.PtrToStringUni(requestId, requestIdSize));
		Marshal.FreeHGlobal(buffer);
		Marshal.FreeHGlobal(requestId);
		return answer;
	}

	bool done;
	fixed (char* uri = args[0])
	fixed (char* request = File.ReadAllText(args[1]))
	fixed (char* mchd = "")
		done = Interface.InitClient(handle, uri) && Interface.SignLN(handle, request, insurer, insurer, mchd);
	if (done)
		fixed (char* signed = Result())
			done = Interface.Encrypt(handle, signed, fss);
	if (done)
		fixed (char* encrypted = Result())
			done = Interface.GetPrivateLNData(handle, encrypted);
	if (done)
		fixed (char* answer = Response().Xml)
			done = Interface.ParseResponse(handle, answer, insurer);
	if (done)
	{
		var answer = Response();
		Console.WriteLine($"status: {answer.Status}, requestId: {answer.RequestId}");
	}
	else
	{
		var length = Interface.GetError(handle, IntPtr.Zero, 0);
		var buffer = Marshal.AllocHGlobal(length * 2);
		Interface.GetError(handle, buffer, length);
		Console.Error.WriteLine(Marshal.PtrToStringUni(buffer, length));
		Marshal.FreeHGlobal(buffer);
	}
	Interface.DeleteObject(handle);
	return done ? 0 : 1;
}
