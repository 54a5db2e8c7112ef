/*
 * Drives EncDecHandler's Open, GenerateRemoteDistribution and Close on real files: a missing path,
 * a file encrypted under another machine's key, a file saved earlier and a plain XML file. Each
 * test then reads the results through KeysHandler or Aes directly, so the assertions also fix the
 * on-disk forms. Plain input is rewritten in the local encrypted form, and the remote file
 * decrypts with the public-use key.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Xml;
using EC.Core.DataStructures;
using EC.Core.Licensing;
using Xunit;

namespace CyreZo.Tests
{
	/// <summary>
	/// Each test opens its own EncDecHandler through the private constructor, which runs the same
	/// code as Instance, on files in its own folder.
	/// </summary>
	public class EncDecHandlerTests : IDisposable
	{
		/// <summary>
		/// xUnit builds a new instance for each test, so every test gets its own GUID-named folder,
		/// and Dispose deletes it with everything inside.
		/// </summary>
		private string folder = Path.Combine(Path.GetTempPath(), "security-tests-" + Guid.NewGuid().ToString("N"));

		public EncDecHandlerTests()
		{
			Directory.CreateDirectory(folder);
		}

		public void Dispose()
		{
			Directory.Delete(folder, true);
		}

		private static EncDecHandler newHandler()
		{
			// Passing true lets Activator call the non-public parameterless constructor, and each
			// call returns a new handler with no collections loaded.
			return (EncDecHandler)Activator.CreateInstance(typeof(EncDecHandler), true);
		}

		private string writePlain(byte[] pubKey, byte[] logsKey)
		{
			string path = Path.Combine(folder, "plain.xml");
			// Holds the public-use and logs keys and a hash with the text "held", but no appdata
			// key, so Open has exactly one key to add.
			File.WriteAllText(path, "<Collections>\n\t<Key Name=\"KeyForPubUse\">" + Convert.ToBase64String(pubKey)
				+ "</Key>\n\t<Key Name=\"KeyForLogs\">" + Convert.ToBase64String(logsKey)
				+ "</Key>\n\t<Hash Name=\"HashOfMachineId\">held</Hash>\n</Collections>\n");
			return path;
		}

		[Fact]
		public void OpenOnNoFileCreatesTheDefaultsAndSavesThemEncrypted()
		{
			string path = Path.Combine(folder, "collections.dat");
			EncDecHandler encDec = newHandler();
			encDec.Open(path);

			Assert.True(encDec.IsOpen);
			// Both created keys are 32 bytes, which is 256 bits, and the next asserts check that
			// the two differ.
			Assert.Equal(32, encDec.Handler.Keys[EncDecHandler.STR_KEY_FOR_LOGS].Length);
			Assert.Equal(32, encDec.Handler.Keys[EncDecHandler.STR_KEY_FOR_APPDATA].Length);
			Assert.NotEqual(encDec.Handler.Keys[EncDecHandler.STR_KEY_FOR_LOGS], encDec.Handler.Keys[EncDecHandler.STR_KEY_FOR_APPDATA]);
			// The expected hash is the Base64 MD5 of the machine id's UTF-8 bytes, the same text
			// CreateHash returns with a null salt.
			string machineHash = Convert.ToBase64String(MD5.HashData(Encoding.UTF8.GetBytes(ECDevicesUtil.GetMachineId())));
			Assert.Equal(machineHash, encDec.Handler.Hashes[EncDecHandler.STR_HASH_OF_MACHINEID]);

			KeysCollection keys = null;
			HashesCollection hashes = null;
			Assert.True(File.Exists(path));
			// Reading the saved file as plain XML must fail, which shows Open wrote it encrypted.
			Assert.ThrowsAny<Exception>(() => encDec.Handler.LoadLocalCollections(path, ref keys, ref hashes));
		}

		[Fact]
		public void OpenOfAFileEncryptedOnAnotherMachineThrowsAndKeepsIt()
		{
			string path = Path.Combine(folder, "collections.dat");
			KeysCollection otherKeys = new KeysCollection();
			otherKeys.Add(EncDecHandler.STR_KEY_FOR_LOGS, new byte[32]);
			// Entropy other than this machine's id gives a different SHA-256 local key. Open's
			// decryption then either fails or yields bytes that are not valid XML, and ThrowsAny
			// accepts either exception.
			new KeysHandler(Encoding.ASCII.GetBytes("OTHER-MACHINE")).SaveLocalEncryptedCollections(path, otherKeys, new HashesCollection());
			byte[] written = File.ReadAllBytes(path);
			EncDecHandler encDec = newHandler();

			Assert.ThrowsAny<Exception>(() => encDec.Open(path));
			Assert.False(encDec.IsOpen);
			Assert.Equal(written, File.ReadAllBytes(path));
		}

		[Fact]
		public void OpenOfTheSavedFileGivesTheSameKeysAndHash()
		{
			string path = Path.Combine(folder, "collections.dat");
			EncDecHandler first = newHandler();
			first.Open(path);
			EncDecHandler second = newHandler();
			second.Open(path);

			Assert.Equal(first.Handler.Keys[EncDecHandler.STR_KEY_FOR_LOGS], second.Handler.Keys[EncDecHandler.STR_KEY_FOR_LOGS]);
			Assert.Equal(first.Handler.Keys[EncDecHandler.STR_KEY_FOR_APPDATA], second.Handler.Keys[EncDecHandler.STR_KEY_FOR_APPDATA]);
			Assert.Equal(first.Handler.Hashes[EncDecHandler.STR_HASH_OF_MACHINEID], second.Handler.Hashes[EncDecHandler.STR_HASH_OF_MACHINEID]);
			// The second Open found both keys in the file and added none, and no public-use key
			// appears when the file lacked one.
			Assert.Equal(2, second.Handler.Keys.Count);
		}

		[Fact]
		public void OpenOfAPlainFileKeepsItsKeysAddsTheMissingAndEncryptsIt()
		{
			byte[] pubKey = RandomNumberGenerator.GetBytes(32);
			// A 16-byte logs key differs in length from the 32-byte keys Open creates, so finding
			// it unchanged shows the file's key was kept.
			byte[] logsKey = RandomNumberGenerator.GetBytes(16);
			string path = writePlain(pubKey, logsKey);
			EncDecHandler encDec = newHandler();
			encDec.Open(path);

			Assert.Equal(pubKey, encDec.Handler.Keys[EncDecHandler.STR_KEY_FOR_PUBUSE]);
			Assert.Equal(logsKey, encDec.Handler.Keys[EncDecHandler.STR_KEY_FOR_LOGS]);
			Assert.Equal(32, encDec.Handler.Keys[EncDecHandler.STR_KEY_FOR_APPDATA].Length);
			Assert.Equal("held", encDec.Handler.Hashes[EncDecHandler.STR_HASH_OF_MACHINEID]);

			KeysCollection keys = null;
			HashesCollection hashes = null;
			encDec.Handler.LoadLocalEncryptedCollections(path, ref keys, ref hashes);
			Assert.Equal(logsKey, keys[EncDecHandler.STR_KEY_FOR_LOGS]);
			// Three keys plus one hash: the saved file holds what was read, plus only the added
			// appdata key.
			Assert.Equal(4, keys.Count + hashes.Count);
		}

		[Fact]
		public void RemoteDistributionDecryptsWithThePublicUseKey()
		{
			byte[] pubKey = RandomNumberGenerator.GetBytes(32);
			string path = writePlain(pubKey, RandomNumberGenerator.GetBytes(32));
			string destination = Path.Combine(folder, "remote.dat");
			EncDecHandler encDec = newHandler();
			ApplicationException notLoaded = Assert.Throws<ApplicationException>(() => encDec.GenerateRemoteDistribution(destination));
			Assert.Equal("Collections not loaded.", notLoaded.Message);

			encDec.Open(path);
			encDec.GenerateRemoteDistribution(destination);

			byte[] data = File.ReadAllBytes(destination);
			Aes aes = Aes.Create();
			aes.Key = pubKey;
			XmlDocument doc = new XmlDocument();
			// The remote file is the IV in its first 16 bytes, followed by CBC ciphertext with
			// PKCS7 padding, and it must decrypt with the public-use key.
			doc.Load(new MemoryStream(aes.DecryptCbc(data.AsSpan(16), data.AsSpan(0, 16))));
			foreach(string name in encDec.Handler.Keys.Keys)
			{
				XmlElement key = (XmlElement)doc.SelectSingleNode("/Collections/Key[@Name='" + name + "']");
				Assert.Equal(encDec.Handler.Keys[name], Convert.FromBase64String(key.InnerText));
			}
			string hash = doc.SelectSingleNode("/Collections/Hash[@Name='HashOfMachineId']").InnerText;
			Assert.Equal(encDec.Handler.Hashes[EncDecHandler.STR_HASH_OF_MACHINEID], hash);
			Assert.Equal(4, doc.DocumentElement.ChildNodes.Count);
		}

		[Fact]
		public void CloseClearsTheCollectionsAndOpenLoadsThemAgain()
		{
			string path = Path.Combine(folder, "collections.dat");
			EncDecHandler encDec = newHandler();
			encDec.Open(path);
			// The references are kept so the asserts below can see Close empty these same objects.
			KeysCollection keys = encDec.Handler.Keys;
			HashesCollection hashes = encDec.Handler.Hashes;
			byte[] logsKey = keys[EncDecHandler.STR_KEY_FOR_LOGS];
			encDec.Close();

			Assert.Equal(0, keys.Count);
			Assert.Equal(0, hashes.Count);
			Assert.Null(encDec.Handler);
			Assert.False(encDec.IsOpen);
			Assert.Throws<ApplicationException>(() => encDec.GenerateRemoteDistribution(Path.Combine(folder, "remote.dat")));

			// Reopening reads the file saved by the first Open, so the logs key comes back
			// unchanged.
			encDec.Open(path);
			Assert.Equal(logsKey, encDec.Handler.Keys[EncDecHandler.STR_KEY_FOR_LOGS]);
		}
	}
}
