// Stand-in for EC.Core, the maker's core library, which is not part of this project: the key
// handler that EncDecHandler creates, with the members it calls.
using System;
using System.IO;
using System.Text;
using System.Xml;
using System.Security.Cryptography;
using EC.Core.Misc;
using EC.Core.DataStructures;

namespace EC.Core.Licensing
{
	/// <summary>
	/// Creates keys and hashes and keeps the collections in files. The plain form is XML:
	/// &lt;Collections&gt; holding &lt;Key Name="..."&gt;Base64 of the key bytes&lt;/Key&gt; and
	/// &lt;Hash Name="..."&gt;hash text&lt;/Hash&gt; elements. The encrypted form is that XML under
	/// AES-256-CBC with PKCS7 padding, behind the random 16-byte IV.
	/// </summary>
	public class KeysHandler
	{
		private byte[] localKey;
		private KeysCollection keys;
		private HashesCollection hashes;

		/// <summary>
		/// The entropy is this machine's id. The local key is its SHA-256, so a local encrypted
		/// file opens only on the machine that wrote it.
		/// </summary>
		public KeysHandler(byte[] entropy)
		{
			localKey = SHA256.Create().ComputeHash(entropy);
		}

		public KeysCollection Keys
		{
			get {return keys;}
			set {keys = value;}
		}
		public HashesCollection Hashes
		{
			get {return hashes;}
			set {hashes = value;}
		}

		/// <summary>
		/// Returns the bytes of a new random key of the algorithm and size.
		/// </summary>
		public byte[] CreateSymmKey(KeyAlgorithms algorithm, SizeOfKey size)
		{
			Aes aes = Aes.Create();
			aes.KeySize = (int)size;
			aes.GenerateKey();
			return aes.Key;
		}

		/// <summary>
		/// Returns the Base64 MD5 hash of the text's UTF-8 bytes, followed by the salt's when
		/// there is one.
		/// </summary>
		public string CreateHash(string text, HashEncoding encoding, HashAlgorithms algorithm, string salt)
		{
			byte[] data = Encoding.UTF8.GetBytes(salt == null ? text : text + salt);
			return Convert.ToBase64String(MD5.Create().ComputeHash(data));
		}

		/// <summary>
		/// Reads the plain form. Throws when the file is missing or is not that form.
		/// </summary>
		public void LoadLocalCollections(string path, ref KeysCollection keysColl, ref HashesCollection hashesColl)
		{
			readCollections(File.ReadAllBytes(path), ref keysColl, ref hashesColl);
		}

		/// <summary>
		/// Reads the encrypted form under the local key. Throws when the file is missing, does
		/// not decrypt with that key, or is not that form.
		/// </summary>
		public void LoadLocalEncryptedCollections(string path, ref KeysCollection keysColl, ref HashesCollection hashesColl)
		{
			readCollections(decrypt(File.ReadAllBytes(path), localKey), ref keysColl, ref hashesColl);
		}

		public void SaveLocalEncryptedCollections(string path, KeysCollection keysColl, HashesCollection hashesColl)
		{
			File.WriteAllBytes(path, encrypt(writeCollections(keysColl, hashesColl), localKey));
		}

		/// <summary>
		/// Writes the collections to destinationPath in the encrypted form under the given key.
		/// </summary>
		public void SaveRemoteCollections(KeysCollection keysColl, HashesCollection hashesColl, string destinationPath, byte[] key)
		{
			File.WriteAllBytes(destinationPath, encrypt(writeCollections(keysColl, hashesColl), key));
		}

		private static byte[] encrypt(byte[] plain, byte[] key)
		{
			Aes aes = Aes.Create();
			aes.Key = key;
			aes.GenerateIV();
			MemoryStream stream = new MemoryStream();
			stream.Write(aes.IV, 0, aes.IV.Length);
			CryptoStream crypto = new CryptoStream(stream, aes.CreateEncryptor(), CryptoStreamMode.Write);
			crypto.Write(plain, 0, plain.Length);
			crypto.FlushFinalBlock();
			return stream.ToArray();
		}

		private static byte[] decrypt(byte[] data, byte[] key)
		{
			Aes aes = Aes.Create();
			byte[] iv = new byte[16];
			aes.Key = key;
			Array.Copy(data, iv, iv.Length);
			aes.IV = iv;
			return aes.CreateDecryptor().TransformFinalBlock(data, iv.Length, data.Length - iv.Length);
		}

		private static byte[] writeCollections(KeysCollection keysColl, HashesCollection hashesColl)
		{
			XmlDocument doc = new XmlDocument();
			XmlElement root = doc.CreateElement("Collections");
			MemoryStream stream = new MemoryStream();
			doc.AppendChild(root);
			foreach(string name in keysColl.Keys)
			{
				addEntry(root, "Key", name, Convert.ToBase64String(keysColl[name]));
			}
			foreach(string name in hashesColl.Keys)
			{
				addEntry(root, "Hash", name, hashesColl[name]);
			}
			doc.Save(stream);
			return stream.ToArray();
		}

		private static void addEntry(XmlElement root, string element, string name, string text)
		{
			XmlElement entry = root.OwnerDocument.CreateElement(element);
			entry.SetAttribute("Name", name);
			entry.InnerText = text;
			root.AppendChild(entry);
		}

		private static void readCollections(byte[] data, ref KeysCollection keysColl, ref HashesCollection hashesColl)
		{
			XmlDocument doc = new XmlDocument();
			KeysCollection readKeys = new KeysCollection();
			HashesCollection readHashes = new HashesCollection();
			doc.Load(new MemoryStream(data));
			if(doc.DocumentElement.Name != "Collections")
			{
				throw new XmlException("Not a collections file.");
			}
			foreach(XmlElement entry in doc.DocumentElement.SelectNodes("Key"))
			{
				readKeys.Add(entry.GetAttribute("Name"), Convert.FromBase64String(entry.InnerText));
			}
			foreach(XmlElement entry in doc.DocumentElement.SelectNodes("Hash"))
			{
				readHashes.Add(entry.GetAttribute("Name"), entry.InnerText);
			}
			keysColl = readKeys;
			hashesColl = readHashes;
		}
	}
}
