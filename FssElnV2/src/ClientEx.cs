/*
 * Extends Client with per-handle result, response and error slots that the exported Interface
 * methods fill and read; Clear resets them all, so each operation starts without the previous
 * output or error.
 */
using System.Security;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography.Xml;
using GostCryptography.Gost_R3410;

namespace FssElnV2
{
	internal class ClientEx : Client
	{
		/// <summary>
		/// Очистить все строки
		/// </summary>
		public void Clear()
		{
			Error = "";
			ResultXml = "";

			ResponseXml = "";
			ResponseReqId = "";
			ResponseStatus = 0;
		}

		public string Error = "";
		public string ResultXml = "";

		public string ResponseXml = "";
		public string ResponseReqId = "";
		public int ResponseStatus = 0;
	}
}
