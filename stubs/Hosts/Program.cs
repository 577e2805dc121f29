// Заглушки внешних серверов (TSA по RFC 3161; веб-сервис ФСС ЭЛН — в Fss.cs) и команда создания ключевого контейнера.
//   create ИМЯ ПАРОЛЬ СУБЪЕКТ             — контейнер в GOST_CONTAINERS и ИМЯ.cer рядом с ним
//   serve TSA_ПРЕФИКС [ФСС_ПРЕФИКС КОНТЕЙНЕР_ФСС] — серверы на префиксах loopback, до остановки
using System;
using System.IO;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using GostCryptography;
using Org.BouncyCastle.Asn1.Rosstandart;
using Org.BouncyCastle.Math;
using Org.BouncyCastle.Tsp;
using Org.BouncyCastle.Utilities.Collections;

namespace Hosts
{
	public static class Program
	{
		public static int Main(string[] args)
		{
			if (args.Length == 4 && args[0] == "create")
			{
				var certificate = KeyContainer.Create(args[1], args[2], args[3]);
				File.WriteAllBytes(Path.Combine(Environment.GetEnvironmentVariable("GOST_CONTAINERS"), args[1] + ".cer"), certificate);
				return 0;
			}
			if (args.Length >= 2 && args[0] == "serve")
			{
				Tsa.Start(args[1]);
				if (args.Length >= 4)
					Fss.Start(args[2], args[3]);
				Console.WriteLine("Заглушки запущены, Ctrl+C — остановить");
				Thread.Sleep(Timeout.Infinite);
			}
			Console.Error.WriteLine("create ИМЯ ПАРОЛЬ СУБЪЕКТ | serve TSA_ПРЕФИКС [ФСС_ПРЕФИКС КОНТЕЙНЕР_ФСС]");
			return 1;
		}

		/// <summary>
		/// Слушать префикс; обработчик возвращает код, тип и тело ответа
		/// </summary>
		public static HttpListener Listen(string prefix, Func<HttpListenerRequest, byte[], (int Status, string ContentType, byte[] Body)> handler)
		{
			var listener = new HttpListener();
			listener.Prefixes.Add(prefix);
			listener.Start();
			Task.Run(async () =>
			{
				while (listener.IsListening)
				{
					var context = await listener.GetContextAsync();
					_ = Task.Run(() =>
					{
						var body = new MemoryStream();
						context.Request.InputStream.CopyTo(body);
						(int Status, string ContentType, byte[] Body) answer;
						try
						{
							answer = handler(context.Request, body.ToArray());
						}
						catch (Exception e)
						{
							answer = (400, "text/plain; charset=utf-8", System.Text.Encoding.UTF8.GetBytes(e.Message));
						}
						context.Response.StatusCode = answer.Status;
						context.Response.ContentType = answer.ContentType;
						context.Response.OutputStream.Write(answer.Body);
						context.Response.Close();
					});
				}
			});
			return listener;
		}
	}

	/// <summary>
	/// TSA: на POST с TimeStampReq (DER) отвечает TimeStampResp, подписанным своим ключом ГОСТ
	/// </summary>
	public static class Tsa
	{
		public static HttpListener Start(string prefix)
		{
			var (keys, certificate) = KeyContainer.Generate("CN=TSA", true);
			var tokens = new TimeStampTokenGenerator(keys.Private, certificate, RosstandartObjectIdentifiers.id_tc26_gost_3411_12_256.Id, "1.2.3.4");
			tokens.SetCertificates(CollectionUtilities.CreateStore(new[] { certificate }));
			var responses = new TimeStampResponseGenerator(tokens, TspAlgorithms.Allowed);
			long serial = 0;
			return Program.Listen(prefix, (request, body) =>
			{
				lock (responses)
					return (200, "application/timestamp-reply", responses.Generate(new TimeStampRequest(body), BigInteger.ValueOf(++serial), DateTime.UtcNow).GetEncoded());
			});
		}
	}
}
