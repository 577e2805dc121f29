/*
 * Encrypts and decrypts XML elements with GOST algorithms in the XML Encryption format. Encrypt
 * wraps a per-call GOST 28147 session key with the recipient certificate's public key and encrypts
 * the element with that key. It then replaces the element with an EncryptedData that carries the
 * wrapped key and the certificate. Decrypt reverses this for every EncryptedData in a document,
 * recovering each session key through GetDecryptionKey with the private key of the caller's
 * certificate.
 */
using System;
using System.Xml;
using System.Xml.Serialization;
using System.Security.Cryptography;
using System.Security.Cryptography.Xml;
using System.Security.Cryptography.X509Certificates;

using CryptoPro.Sharpei;
using CryptoPro.Sharpei.Xml;


namespace FssElnV2
{
	public class Encryption
	{
		/// <summary>
		/// Шифрование XML документа
		/// </summary>
		/// <param name="element"></param>
		/// <param name="certificateFss"></param>
		public static void Encrypt(XmlElement element, X509Certificate2 certificateFss)
		{
			// The session key exists only for this call and is disposed after the element has been
			// replaced.
			using (var sessionKey = new Gost28147CryptoServiceProvider())
			{
				byte[] bytes = null;

				// Only Gost3410 and Gost3410_2012_256 public keys are handled; any other key
				// leaves bytes null, and the call throws below with an empty message.
				if (X509CertificateHelper.GetPublicKeyAlgorithm(certificateFss) is Gost3410)
				{
					bytes = CPEncryptedXml.EncryptKey(sessionKey, (Gost3410)X509CertificateHelper.GetPublicKeyAlgorithm(certificateFss));

				}
				else if (X509CertificateHelper.GetPublicKeyAlgorithm(certificateFss) is Gost3410_2012_256)
				{
					// For 2012-256 keys the session key's cipher OID is set before wrapping, and
					// the key is wrapped with the CryptoPro key-wrap method.
					sessionKey.CipherOid = "1.2.643.7.1.2.5.1.1";
					bytes = CPEncryptedXml.EncryptKey(sessionKey, (Gost3410_2012_256)X509CertificateHelper.GetPublicKeyAlgorithm(certificateFss), GostKeyWrapMethod.CryptoProKeyWrap);
				}

				if (bytes == null)
				{
					throw new System.Exception("");
				}


				// A plain EncryptedXml is enough because the key is supplied directly; EncryptData
				// is called with false, so the whole element, tags included, is encrypted.
				var encryptedXml = new EncryptedXml();

				// Зашифровываем данные.
				var encryptedData = encryptedXml.EncryptData(element, sessionKey, false);

				// Составляем зашифрованный ключ
				var encryptedKey = new EncryptedKey();

				// Сохраняем данные сессионного ключа
				encryptedKey.CipherData = new CipherData(bytes);
				// The key transport URI follows the key type checked above: the 2012-256 transport
				// for Gost3410_2012_256 keys, and the 2001 transport otherwise.
				encryptedKey.EncryptionMethod = new EncryptionMethod(X509CertificateHelper.GetPublicKeyAlgorithm(certificateFss) is Gost3410_2012_256 ? "urn:ietf:params:xml:ns:cpxmlsec:algorithms:transport-gost2012-256" : "urn:ietf:params:xml:ns:cpxmlsec:algorithms:transport-gost2001");



				// Формируем элемент KeyInfo для результирующего документа
				var keyInfoX509Data = new KeyInfoX509Data(certificateFss);
				// The recipient certificate is attached as X509Data, and GetDecryptionKey looks
				// for exactly this clause before unwrapping.
				encryptedKey.KeyInfo.AddClause(keyInfoX509Data);



				// Открытые данные кладем в зашифрованные данные.
				var encryptedEncryptedData = new EncryptedData
				{
					Type           = EncryptedXml.XmlEncElementContentUrl, 
					EncryptionMethod = new EncryptionMethod("urn:ietf:params:xml:ns:cpxmlsec:algorithms:gost28147"), 
					KeyInfo        = new KeyInfo()
				};

				// The wrapped key goes inside the data's KeyInfo, and the cipher value is the
				// ciphertext produced above, so one EncryptedData element carries everything
				// decryption needs.
				encryptedEncryptedData.KeyInfo.AddClause(new KeyInfoEncryptedKey(encryptedKey));
				encryptedEncryptedData.CipherData.CipherValue = encryptedData;

				// Заменяем элемент.
				EncryptedXml.ReplaceElement(element, encryptedEncryptedData, false);
			}
		}


		/// <summary>
		/// Расшифрование XML документа, с использованием своего сертификата
		/// </summary>
		/// <param name="xmlDocument"></param>
		/// <param name="certificateMy"></param>
		public static void Decrypt(XmlDocument xmlDocument, X509Certificate2 certificateMy)
		{
			// Prefix enc maps to the XML Encryption namespace, so the XPath finds EncryptedData
			// wherever it sits in the document.
			var nsmgr = new XmlNamespaceManager(xmlDocument.NameTable);
			nsmgr.AddNamespace("enc",     Namespaces.NsEnc);

			var xmlNodeList = xmlDocument.SelectNodes("//enc:EncryptedData", nsmgr);

			// CPEncryptedXml is bound to the document, so ReplaceData swaps each encrypted element
			// for its decrypted content in place.
			var encryptedXml = new CPEncryptedXml(xmlDocument);

			if (xmlNodeList != null)
			{
				foreach (var node in xmlNodeList)
				{
					var xmlElement = node as XmlElement;

					var encryptedData = new EncryptedData();
					encryptedData.LoadXml(xmlElement);

					// Each EncryptedData gets its own session key. If a key cannot be recovered,
					// the call stops with an exception, and elements already handled stay
					// decrypted.
					var symmetricAlgorithm = GetDecryptionKey(encryptedData, certificateMy);

					if (symmetricAlgorithm == null)
					{
						throw new System.Exception("Ключ для расшифрования сообщения не найден.");
					}

					var decrypt = encryptedXml.DecryptData(encryptedData, symmetricAlgorithm);

					encryptedXml.ReplaceData(xmlElement, decrypt);
				}
			}
		}

		/// <summary>
		/// Расшифровать симметричный алгоритм для расшифрования XML документа
		/// </summary>
		/// <param name="encryptedData"></param>
		/// <param name="certificateMy"></param>
		/// <returns></returns>
		private static SymmetricAlgorithm GetDecryptionKey(EncryptedData encryptedData, X509Certificate2 certificateMy)
		{
			// Walks KeyInfo for an EncryptedKey that carries an X509Data clause and unwraps its
			// cipher value with the private key. The key from the last such clause is returned, or
			// null when there is none.
			SymmetricAlgorithm key = null;

			var asymmetricAlgorithm = X509CertificateHelper.GetPrivateKeyAlgorithm(certificateMy);

			foreach (var keyInfoClause in encryptedData.KeyInfo)
			{
				var keyInfoEncryptedKey = keyInfoClause as KeyInfoEncryptedKey;
				if (keyInfoEncryptedKey != null)
				{
					var encryptedKey = keyInfoEncryptedKey.EncryptedKey;
					if (encryptedKey != null)
					{
						foreach (var keyInfoEncryptedKeyClause in encryptedKey.KeyInfo)
						{
							if (keyInfoEncryptedKeyClause is KeyInfoX509Data)
							{
								// The private key type picks the overload, and the symmetric
								// algorithm URI comes from the EncryptedData's own
								// EncryptionMethod.
								if (asymmetricAlgorithm is Gost3410)
								{
									var privateKey = asymmetricAlgorithm as Gost3410;
									key = CPEncryptedXml.DecryptKeyClass(encryptedKey.CipherData.CipherValue, privateKey, encryptedData.EncryptionMethod.KeyAlgorithm);
								}
								else if (asymmetricAlgorithm is Gost3410_2012_256)
								{
									var privateKey = asymmetricAlgorithm as Gost3410_2012_256;
									key = CPEncryptedXml.DecryptKeyClass(encryptedKey.CipherData.CipherValue, privateKey, encryptedData.EncryptionMethod.KeyAlgorithm);
								}
								else
								{
									// This is reached only when an X509Data clause is present; an
									// unsupported private key with no such clause yields null
									// instead.
									throw new System.Exception("Неизвестный алгоритм закрытого ключа.");
								}
							}
						}
					}
				}
			}

			return key;
		}
	}
}
