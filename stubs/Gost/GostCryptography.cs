// Заглушка: стоит вместо КриптоПро CSP (ключевые контейнеры) и библиотеки GostCryptography (AlexMAS).
// Содержит только члены, которые вызывает проект; вычисления ГОСТ выполняет BouncyCastle.
// Контейнер — файл ИМЯ.key в папке из переменной окружения GOST_CONTAINERS:
// строка 1 — сертификат (base64), строка 2 — закрытый ключ, зашифрованный паролем (PKCS#8, base64).
using System;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography.Xml;
using System.Xml;
using GostCryptography;
using GostCryptography.Base;
using GostCryptography.Config;
using GostCryptography.Gost_R3410;
using Org.BouncyCastle.Asn1;
using Org.BouncyCastle.Asn1.Rosstandart;
using Org.BouncyCastle.Asn1.X509;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Digests;
using Org.BouncyCastle.Crypto.Generators;
using Org.BouncyCastle.Crypto.Operators;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Crypto.Signers;
using Org.BouncyCastle.Math;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.X509;
using BcCertificate = Org.BouncyCastle.X509.X509Certificate;

namespace GostCryptography
{
	/// <summary>
	/// Ключевые контейнеры ГОСТ Р 34.10-2012 (256) в папке GOST_CONTAINERS (собственный способ заглушки создавать их)
	/// </summary>
	public static class KeyContainer
	{
		static readonly DerObjectIdentifier paramSet = RosstandartObjectIdentifiers.id_tc26_gost_3410_12_256_paramSetA;
		internal static readonly ECGost3410Parameters Domain = new ECGost3410Parameters(
			new ECNamedDomainParameters(paramSet, Org.BouncyCastle.Asn1.CryptoPro.ECGost3410NamedCurves.GetByOid(paramSet)),
			paramSet, RosstandartObjectIdentifiers.id_tc26_gost_3411_12_256, null);
		internal static readonly SecureRandom Random = new SecureRandom();

		static string Folder => Environment.GetEnvironmentVariable("GOST_CONTAINERS")
			?? throw new CryptographicException("Не задана переменная окружения GOST_CONTAINERS");

		/// <summary>
		/// Создать пару ключей и самоподписанный сертификат (для TSA — с назначением timeStamping)
		/// </summary>
		public static (AsymmetricCipherKeyPair Keys, BcCertificate Certificate) Generate(string subject, bool timeStamping)
		{
			var generator = new ECKeyPairGenerator("ECGOST3410");
			generator.Init(new ECKeyGenerationParameters(Domain, Random));
			var keys = generator.GenerateKeyPair();
			var name = new X509Name(subject);
			var builder = new X509V3CertificateGenerator();
			builder.SetSerialNumber(BigInteger.ProbablePrime(64, Random));
			builder.SetIssuerDN(name);
			builder.SetSubjectDN(name);
			builder.SetNotBefore(DateTime.UtcNow.AddDays(-1));
			builder.SetNotAfter(DateTime.UtcNow.AddYears(1));
			builder.SetPublicKey(keys.Public);
			if (timeStamping)
				builder.AddExtension(X509Extensions.ExtendedKeyUsage, true, new ExtendedKeyUsage(KeyPurposeID.id_kp_timeStamping));
			return (keys, builder.Generate(new Asn1SignatureFactory("GOST3411-2012-256WITHECGOST3410-2012-256", keys.Private)));
		}

		/// <summary>
		/// Создать контейнер; возвращает сертификат (DER)
		/// </summary>
		public static byte[] Create(string name, string password, string subject)
		{
			var (keys, certificate) = Generate(subject, false);
			var salt = new byte[16];
			Random.NextBytes(salt);
			var key = PrivateKeyFactory.EncryptKey(Org.BouncyCastle.Asn1.Pkcs.PkcsObjectIdentifiers.PbeWithShaAnd3KeyTripleDesCbc, password.ToCharArray(), salt, 2048, keys.Private);
			Directory.CreateDirectory(Folder);
			File.WriteAllLines(Path.Combine(Folder, name + ".key"), new[] { Convert.ToBase64String(certificate.GetEncoded()), Convert.ToBase64String(key) });
			return certificate.GetEncoded();
		}

		/// <summary>
		/// Открыть контейнер по имени и паролю
		/// </summary>
		internal static (ECPrivateKeyParameters PrivateKey, ECPublicKeyParameters PublicKey, byte[] Certificate) Open(string name, string password)
		{
			var path = Path.Combine(Folder, name + ".key");
			if (string.IsNullOrEmpty(name) || !File.Exists(path))
				throw new CryptographicException($"Контейнер '{name}' не найден");
			var lines = File.ReadAllLines(path);
			ECPrivateKeyParameters key;
			try
			{
				key = (ECPrivateKeyParameters)PrivateKeyFactory.DecryptKey((password ?? "").ToCharArray(), Convert.FromBase64String(lines[1]));
			}
			catch (Exception)
			{
				throw new CryptographicException($"Неверный пароль контейнера '{name}'");
			}
			var certificate = Convert.FromBase64String(lines[0]);
			return (key, PublicKeyOf(certificate), certificate);
		}

		/// <summary>
		/// Найти контейнер, в котором лежит сертификат, и открыть его без пароля
		/// </summary>
		internal static Gost_R3410_2012_256_AsymmetricAlgorithm Find(byte[] certificate)
		{
			var text = Convert.ToBase64String(certificate);
			var path = Directory.Exists(Folder) ? Directory.GetFiles(Folder, "*.key").FirstOrDefault(f => File.ReadLines(f).First() == text) : null;
			if (path == null)
				throw new CryptographicException("Закрытый ключ сертификата не найден ни в одном контейнере");
			var (privateKey, publicKey, certificateData) = Open(Path.GetFileNameWithoutExtension(path), "");
			return new Gost_R3410_2012_256_AsymmetricAlgorithm(privateKey, publicKey, certificateData);
		}

		internal static ECPublicKeyParameters PublicKeyOf(byte[] certificate)
		{
			return (ECPublicKeyParameters)new X509CertificateParser().ReadCertificate(certificate).GetPublicKey();
		}
	}
}

namespace GostCryptography.Config
{
	/// <summary>
	/// Регистрация алгоритмов ГОСТ в CryptoConfig
	/// </summary>
	public static class GostCryptoConfig
	{
		public const string HashUri = "urn:ietf:params:xml:ns:cpxmlsec:algorithms:gostr34112012-256";
		public const string SignatureUri = "urn:ietf:params:xml:ns:cpxmlsec:algorithms:gostr34102012-gostr34112012-256";

		public static void Initialize()
		{
			CryptoConfig.AddAlgorithm(typeof(GostHashAlgorithm), HashUri);
			CryptoConfig.AddAlgorithm(typeof(GostSignatureDescription), SignatureUri);
		}
	}

	/// <summary>
	/// Описание подписи ГОСТ Р 34.10-2012 (256) для SignedXml
	/// </summary>
	public class GostSignatureDescription : SignatureDescription
	{
		public GostSignatureDescription()
		{
			KeyAlgorithm = typeof(GostAsymmetricAlgorithm).AssemblyQualifiedName;
			DigestAlgorithm = typeof(GostHashAlgorithm).AssemblyQualifiedName;
		}

		public override HashAlgorithm CreateDigest() => new GostHashAlgorithm();

		public override AsymmetricSignatureFormatter CreateFormatter(AsymmetricAlgorithm key) => new Formatter { Key = (GostAsymmetricAlgorithm)key };

		public override AsymmetricSignatureDeformatter CreateDeformatter(AsymmetricAlgorithm key) => new Deformatter { Key = (GostAsymmetricAlgorithm)key };

		class Formatter : AsymmetricSignatureFormatter
		{
			public GostAsymmetricAlgorithm Key;
			public override void SetKey(AsymmetricAlgorithm key) => Key = (GostAsymmetricAlgorithm)key;
			public override void SetHashAlgorithm(string name) { }
			public override byte[] CreateSignature(byte[] hash) => Key.CreateSignature(hash);
		}

		class Deformatter : AsymmetricSignatureDeformatter
		{
			public GostAsymmetricAlgorithm Key;
			public override void SetKey(AsymmetricAlgorithm key) => Key = (GostAsymmetricAlgorithm)key;
			public override void SetHashAlgorithm(string name) { }
			public override bool VerifySignature(byte[] hash, byte[] signature) => Key.VerifySignature(hash, signature);
		}
	}
}

namespace GostCryptography.Base
{
	/// <summary>
	/// Хэш ГОСТ Р 34.11-2012 (256)
	/// </summary>
	public class GostHashAlgorithm : HashAlgorithm
	{
		readonly Gost3411_2012_256Digest digest = new Gost3411_2012_256Digest();

		public GostHashAlgorithm()
		{
			HashSizeValue = 256;
		}

		public string AlgorithmName => GostCryptoConfig.HashUri;

		public override void Initialize() => digest.Reset();

		protected override void HashCore(byte[] array, int ibStart, int cbSize) => digest.BlockUpdate(array, ibStart, cbSize);

		protected override byte[] HashFinal()
		{
			var hash = new byte[32];
			digest.DoFinal(hash, 0);
			return hash;
		}
	}

	/// <summary>
	/// Ключ ГОСТ Р 34.10-2012 (256): открытый, а если открыт контейнер — и закрытый
	/// </summary>
	public abstract class GostAsymmetricAlgorithm : AsymmetricAlgorithm
	{
		internal ECPrivateKeyParameters PrivateKey;
		internal ECPublicKeyParameters PublicKey;
		internal byte[] Certificate;

		public GostHashAlgorithm CreateHashAlgorithm() => new GostHashAlgorithm();

		/// <summary>
		/// Подпись хэша: s || r, по 32 байта
		/// </summary>
		public byte[] CreateSignature(byte[] hash)
		{
			if (PrivateKey == null)
				throw new CryptographicException("Нет закрытого ключа");
			var signer = new ECGost3410Signer();
			signer.Init(true, new ParametersWithRandom(PrivateKey, KeyContainer.Random));
			var rs = signer.GenerateSignature(hash);
			return rs[1].ToByteArrayUnsigned().PadLeft().Concat(rs[0].ToByteArrayUnsigned().PadLeft()).ToArray();
		}

		public bool VerifySignature(byte[] hash, byte[] signature)
		{
			if (signature.Length != 64)
				return false;
			var signer = new ECGost3410Signer();
			signer.Init(false, PublicKey);
			return signer.VerifySignature(hash, new BigInteger(1, signature, 32, 32), new BigInteger(1, signature, 0, 32));
		}
	}

	static class Bytes
	{
		internal static byte[] PadLeft(this byte[] value) => new byte[32 - value.Length].Concat(value).ToArray();
	}
}

namespace GostCryptography.Gost_R3410
{
	/// <summary>
	/// Ключ ГОСТ Р 34.10-2012 (256) из контейнера; он же ключ CryptoPro.Sharpei.Gost3410_2012_256
	/// </summary>
	public class Gost_R3410_2012_256_AsymmetricAlgorithm : CryptoPro.Sharpei.Gost3410_2012_256
	{
		public Gost_R3410_2012_256_AsymmetricAlgorithm(CspParameters parameters)
		{
			var password = "";
			if (parameters.KeyPassword != null)
			{
				var pointer = Marshal.SecureStringToGlobalAllocUnicode(parameters.KeyPassword);
				password = Marshal.PtrToStringUni(pointer);
				Marshal.ZeroFreeGlobalAllocUnicode(pointer);
			}
			(PrivateKey, PublicKey, Certificate) = KeyContainer.Open(parameters.KeyContainerName, password);
		}

		internal Gost_R3410_2012_256_AsymmetricAlgorithm(ECPrivateKeyParameters privateKey, ECPublicKeyParameters publicKey, byte[] certificate)
		{
			(PrivateKey, PublicKey, Certificate) = (privateKey, publicKey, certificate);
		}
	}
}

namespace GostCryptography.Xml
{
	public delegate XmlElement GetIdElementDelegate(XmlDocument document, string idValue);

	/// <summary>
	/// SignedXml с ключами ГОСТ
	/// </summary>
	public class GostSignedXml : SignedXml
	{
		static GostSignedXml()
		{
			GostCryptoConfig.Initialize();
		}

		public GostSignedXml(XmlElement element) : base(element)
		{
		}

		public GetIdElementDelegate GetIdElementHandler { get; set; }

		public void SetSigningCertificate(X509Certificate2 certificate)
		{
			SigningKey = X509CertificateHelper.GetPrivateKeyAlgorithm(certificate);
			SignedInfo.SignatureMethod = GostCryptoConfig.SignatureUri;
		}

		public override XmlElement GetIdElement(XmlDocument document, string idValue)
		{
			return GetIdElementHandler != null ? GetIdElementHandler(document, idValue) : base.GetIdElement(document, idValue);
		}
	}
}

namespace System.Security.Cryptography.X509Certificates
{
	/// <summary>
	/// Связь сертификата с ключом ГОСТ
	/// </summary>
	public static class X509CertificateHelper
	{
		static readonly ConditionalWeakTable<X509Certificate2, GostAsymmetricAlgorithm> openedKeys = new ConditionalWeakTable<X509Certificate2, GostAsymmetricAlgorithm>();

		/// <summary>
		/// Сертификат контейнера, открытого ключом; закрытый ключ остаётся доступен через сертификат
		/// </summary>
		public static X509Certificate2 GetCertificate(AsymmetricAlgorithm key, bool signingCertificate)
		{
			var gostKey = (GostAsymmetricAlgorithm)key;
			var certificate = X509CertificateLoader.LoadCertificate(gostKey.Certificate);
			openedKeys.AddOrUpdate(certificate, gostKey);
			return certificate;
		}

		public static AsymmetricAlgorithm GetPublicKeyAlgorithm(X509Certificate2 certificate)
		{
			return new Gost_R3410_2012_256_AsymmetricAlgorithm(null, KeyContainer.PublicKeyOf(certificate.RawData), certificate.RawData);
		}

		/// <summary>
		/// Закрытый ключ: открытый с паролем, иначе из контейнера без пароля, в котором лежит сертификат
		/// </summary>
		public static AsymmetricAlgorithm GetPrivateKeyAlgorithm(X509Certificate2 certificate)
		{
			return openedKeys.TryGetValue(certificate, out var key) ? key : KeyContainer.Find(certificate.RawData);
		}
	}
}
