// Заглушка: стоит вместо КриптоПро .NET (CryptoPro.Sharpei) — вторая .NET-сторона того же CSP, что и GostCryptography.cs.
// Только члены, которые вызывает проект: ГОСТ 28147-89 (CBC, 8-байтовый IV) и передача ключа VKO + ключевой экспорт ГОСТ 28147
// (ECB + имитовставка, RFC 4357), всё через BouncyCastle.
using System;
using System.Linq;
using System.Security.Cryptography;
using System.Security.Cryptography.Xml;
using System.Xml;
using GostCryptography;
using GostCryptography.Base;
using Org.BouncyCastle.Asn1;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Agreement;
using Org.BouncyCastle.Crypto.Digests;
using Org.BouncyCastle.Crypto.Engines;
using Org.BouncyCastle.Crypto.Generators;
using Org.BouncyCastle.Crypto.Macs;
using Org.BouncyCastle.Crypto.Modes;
using Org.BouncyCastle.Crypto.Paddings;
using Org.BouncyCastle.Crypto.Parameters;

namespace CryptoPro.Sharpei
{
	/// <summary>
	/// Ключ ГОСТ Р 34.10-2001 (здесь таких ключей нет)
	/// </summary>
	public abstract class Gost3410 : GostAsymmetricAlgorithm
	{
	}

	/// <summary>
	/// Ключ ГОСТ Р 34.10-2012 (256)
	/// </summary>
	public abstract class Gost3410_2012_256 : GostAsymmetricAlgorithm
	{
	}

	/// <summary>
	/// Only CryptoProKeyWrap is defined here. The CryptoPro enum also has other wrap methods.
	/// </summary>
	public enum GostKeyWrapMethod
	{
		CryptoProKeyWrap
	}

	/// <summary>
	/// ГОСТ 28147-89; CipherOid выбирает таблицу замен
	/// </summary>
	public class Gost28147CryptoServiceProvider : SymmetricAlgorithm
	{
		internal const string TableZ = "1.2.643.7.1.2.5.1.1";

		// Таблица id-tc26-gost-28147-param-Z (RFC 7836), по 16 значений на каждый из 8 узлов, начиная с младшего.
		static readonly byte[] sboxZ =
		{
			12, 4, 6, 2, 10, 5, 11, 9, 14, 8, 13, 7, 0, 3, 15, 1,
			6, 8, 2, 3, 9, 10, 5, 12, 1, 14, 4, 7, 11, 13, 0, 15,
			11, 3, 5, 8, 2, 15, 10, 13, 14, 1, 7, 4, 12, 9, 6, 0,
			12, 8, 2, 1, 13, 4, 15, 6, 7, 0, 10, 5, 3, 14, 9, 11,
			7, 15, 5, 10, 8, 1, 6, 13, 0, 9, 3, 14, 11, 4, 2, 12,
			5, 13, 15, 6, 9, 2, 12, 10, 11, 7, 8, 1, 4, 3, 14, 0,
			8, 14, 2, 5, 6, 9, 1, 12, 15, 4, 11, 0, 13, 10, 3, 7,
			1, 7, 14, 13, 0, 5, 8, 3, 4, 15, 10, 6, 9, 12, 11, 2,
		};

		public string CipherOid { get; set; } = "1.2.643.2.2.31.1";

		public Gost28147CryptoServiceProvider()
		{
			BlockSizeValue = 64;
			KeySizeValue = 256;
			LegalBlockSizesValue = new[] { new KeySizes(64, 64, 0) };
			LegalKeySizesValue = new[] { new KeySizes(256, 256, 0) };
		}

		/// <summary>
		/// Any CipherOid other than TableZ silently gets BouncyCastle's E-A table here. CryptoPro
		/// uses the table the OID names.
		/// </summary>
		internal ICipherParameters Parameters(byte[] key) => new ParametersWithSBox(new KeyParameter(key), CipherOid == TableZ ? sboxZ : Gost28147Engine.GetSBox("E-A"));

		public override ICryptoTransform CreateEncryptor(byte[] rgbKey, byte[] rgbIV) => new Transform(true, new ParametersWithIV(Parameters(rgbKey), rgbIV));

		public override ICryptoTransform CreateDecryptor(byte[] rgbKey, byte[] rgbIV) => new Transform(false, new ParametersWithIV(Parameters(rgbKey), rgbIV));

		public override void GenerateIV() => IVValue = RandomNumberGenerator.GetBytes(8);

		public override void GenerateKey() => KeyValue = RandomNumberGenerator.GetBytes(32);

		/// <summary>
		/// CBC с дополнением ISO 10126 (как задаёт EncryptedXml)
		/// </summary>
		sealed class Transform : ICryptoTransform
		{
			readonly PaddedBufferedBlockCipher cipher = new PaddedBufferedBlockCipher(new CbcBlockCipher(new Gost28147Engine()), new ISO10126d2Padding());

			public Transform(bool encrypt, ICipherParameters parameters) => cipher.Init(encrypt, parameters);

			public int InputBlockSize => 8;
			public int OutputBlockSize => 8;
			public bool CanTransformMultipleBlocks => true;
			public bool CanReuseTransform => false;

			public int TransformBlock(byte[] input, int inputOffset, int inputCount, byte[] output, int outputOffset) => cipher.ProcessBytes(input, inputOffset, inputCount, output, outputOffset);

			public byte[] TransformFinalBlock(byte[] input, int inputOffset, int inputCount) => cipher.DoFinal(input, inputOffset, inputCount);

			public void Dispose()
			{
			}
		}
	}
}

namespace CryptoPro.Sharpei.Xml
{
	/// <summary>
	/// EncryptedXml, знающий ГОСТ 28147 и транспорт ключа ГОСТ.
	/// Блок ключа: SEQUENCE { эфемерный открытый ключ, UKM, зашифрованный ключ, имитовставка, OID таблицы замен }
	/// </summary>
	public class CPEncryptedXml : EncryptedXml
	{
		const string Gost28147Uri = "urn:ietf:params:xml:ns:cpxmlsec:algorithms:gost28147";

		public CPEncryptedXml(XmlDocument document) : base(document)
		{
		}

		public override byte[] GetDecryptionIV(EncryptedData encryptedData, string symmetricAlgorithmUri)
		{
			if ((symmetricAlgorithmUri ?? encryptedData.EncryptionMethod?.KeyAlgorithm) != Gost28147Uri)
				return base.GetDecryptionIV(encryptedData, symmetricAlgorithmUri);
			return encryptedData.CipherData.CipherValue.Take(8).ToArray();
		}

		public static byte[] EncryptKey(SymmetricAlgorithm sessionKey, Gost3410 publicKey) => Wrap(sessionKey, publicKey);

		/// <summary>
		/// The method argument is ignored: every call wraps the key the same way. CryptoPro chooses
		/// the export by the method it is given.
		/// </summary>
		public static byte[] EncryptKey(SymmetricAlgorithm sessionKey, Gost3410_2012_256 publicKey, GostKeyWrapMethod method) => Wrap(sessionKey, publicKey);

		public static SymmetricAlgorithm DecryptKeyClass(byte[] keyData, Gost3410 privateKey, string symmetricAlgorithmUri) => Unwrap(keyData, privateKey);

		public static SymmetricAlgorithm DecryptKeyClass(byte[] keyData, Gost3410_2012_256 privateKey, string symmetricAlgorithmUri) => Unwrap(keyData, privateKey);

		static byte[] Wrap(SymmetricAlgorithm sessionKey, GostAsymmetricAlgorithm publicKey)
		{
			var gost = (Gost28147CryptoServiceProvider)sessionKey;
			var generator = new ECKeyPairGenerator("ECGOST3410");
			generator.Init(new ECKeyGenerationParameters(publicKey.PublicKey.Parameters, KeyContainer.Random));
			var ephemeral = generator.GenerateKeyPair();
			var ukm = RandomNumberGenerator.GetBytes(8);
			var kek = gost.Parameters(Agree((ECPrivateKeyParameters)ephemeral.Private, publicKey.PublicKey, ukm));
			return new DerSequence(
				new DerOctetString(((ECPublicKeyParameters)ephemeral.Public).Q.GetEncoded(false)),
				new DerOctetString(ukm),
				new DerOctetString(Ecb(true, kek, gost.Key)),
				new DerOctetString(Mac(kek, ukm, gost.Key)),
				new DerObjectIdentifier(gost.CipherOid)).GetEncoded();
		}

		static SymmetricAlgorithm Unwrap(byte[] keyData, GostAsymmetricAlgorithm privateKey)
		{
			if (privateKey.PrivateKey == null)
				throw new CryptographicException("Нет закрытого ключа");
			var sequence = Asn1Sequence.GetInstance(keyData);
			byte[] Octets(int index) => Asn1OctetString.GetInstance(sequence[index]).GetOctets();
			var domain = privateKey.PrivateKey.Parameters;
			var ephemeral = new ECPublicKeyParameters(domain.Curve.DecodePoint(Octets(0)), domain);
			var gost = new Gost28147CryptoServiceProvider { CipherOid = DerObjectIdentifier.GetInstance(sequence[4]).Id };
			var kek = gost.Parameters(Agree(privateKey.PrivateKey, ephemeral, Octets(1)));
			var key = Ecb(false, kek, Octets(2));
			if (!Mac(kek, Octets(1), key).SequenceEqual(Octets(3)))
				throw new CryptographicException("Неверная имитовставка ключа: ключ зашифрован не для этого сертификата");
			gost.Key = key;
			return gost;
		}

		static byte[] Agree(ECPrivateKeyParameters privateKey, ECPublicKeyParameters publicKey, byte[] ukm)
		{
			var agreement = new ECVkoAgreement(new Gost3411_2012_256Digest());
			agreement.Init(new ParametersWithUkm(privateKey, ukm));
			var kek = new byte[agreement.AgreementSize];
			agreement.CalculateAgreement(publicKey, kek, 0);
			return kek;
		}

		static byte[] Ecb(bool encrypt, ICipherParameters parameters, byte[] data)
		{
			var engine = new Gost28147Engine();
			engine.Init(encrypt, parameters);
			var result = new byte[data.Length];
			for (var offset = 0; offset < data.Length; offset += 8)
				engine.ProcessBlock(data, offset, result, offset);
			return result;
		}

		static byte[] Mac(ICipherParameters parameters, byte[] ukm, byte[] data)
		{
			// Имитовставка с UKM в роли IV: BouncyCastle не принимает IV вместе с таблицей замен, а IV лишь складывается с первым блоком.
			var input = data.Select((value, index) => index < 8 ? (byte)(value ^ ukm[index]) : value).ToArray();
			var mac = new Gost28147Mac();
			mac.Init(parameters);
			mac.BlockUpdate(input, 0, input.Length);
			var result = new byte[mac.GetMacSize()];
			mac.DoFinal(result, 0);
			return result;
		}
	}
}
