/*
 * Keeps one process-wide KeysHandler whose entropy is derived from the machine identifier, and
 * loads its key and hash collections from a file. Open tries the encrypted form first and then the
 * plain form, adds missing default keys and the machine-id hash, and saves the result encrypted.
 * Close empties and discards the handler, and a later Open builds a new one. Open and Close
 * serialise on the instance monitor, and remote distribution works only between them.
 */
using System;
using System.Threading;
using EC.Core.Misc;
using EC.Core.Issue;
using EC.Core.Licensing;
using EC.Core.DataStructures;
using EC.Core.Communications;
using EC.Core.DistributedServices;

namespace CyreZo
{
	/// <summary>
	/// Singleton class
	/// </summary>
	public class EncDecHandler
	{
		private static readonly EncDecHandler instance;
		private KeysHandler handler;
		private bool opened;

		/// <summary>
		/// Runs once before first use; if the machine id cannot be read, the type fails to
		/// initialise and every later access throws.
		/// </summary>
		static EncDecHandler()
		{
			instance = new EncDecHandler();
		}

		private EncDecHandler()
		{
			handler = new KeysHandler(getEntropy());
			opened = false;
		}
		
		public static EncDecHandler Instance
		{
			get { return instance; }
		}
		public KeysHandler Handler
		{
			get {return handler;}
		}
		public bool IsOpen
		{
			get {return opened;}
		}
		public const string STR_KEY_FOR_PUBUSE = "KeyForPubUse";
		public const string STR_KEY_FOR_LOGS = "KeyForLogs";
		public const string STR_KEY_FOR_APPDATA = "KeyForAppData";
		public const string STR_HASH_OF_MACHINEID = "HashOfMachineId";
		

		/// <summary>
		/// Description: Get the entropy from the machine id value.
		/// Parameters: -
		/// Return value: machine id read at runtime
		/// </summary>
		private byte[] getEntropy()
		{
			byte[] barrEntropyFull;
			try
			{
				// The uppercased machine id in ASCII bytes is the entropy, so the handler is tied
				// to this machine's processor and Ethernet MAC.
				barrEntropyFull = System.Text.Encoding.ASCII.GetBytes(ECDevicesUtil.GetMachineId().ToUpper());
			}
			catch(Exception)
			{
				throw;
			}
			return barrEntropyFull;
		}

		private KeysCollection getDefaultKeys()
		{
				KeysCollection objKeysColl = new KeysCollection();
				// Every call creates two new random AES-256 keys, so defaults are only useful when
				// they are saved right away.
				objKeysColl.Add(STR_KEY_FOR_LOGS, handler.CreateSymmKey(KeyAlgorithms.AES, SizeOfKey.AES256));
				objKeysColl.Add(STR_KEY_FOR_APPDATA, handler.CreateSymmKey(KeyAlgorithms.AES, SizeOfKey.AES256));
				return objKeysColl;
		}

		private HashesCollection getDefaultHashValues()
		{
			HashesCollection objHashesColl = new HashesCollection();
			// The stored hash is MD5 of the machine id as returned, not uppercased, encoded in
			// Base64.
			objHashesColl.Add(STR_HASH_OF_MACHINEID, handler.CreateHash(ECDevicesUtil.GetMachineId(), HashEncoding.Base64, HashAlgorithms.MD5, null));
			return objHashesColl;
		}
		/// <summary>
		/// Replaces the handler's collections with fresh ones filled from the file, so nothing
		/// loaded earlier is kept.
		/// </summary>
		private void loadCollections(string pathOfCollections, bool plain)
		{
			KeysCollection keysColl = new KeysCollection();
			HashesCollection hashesColl = new HashesCollection();
			if(!plain)
			{
				handler.LoadLocalEncryptedCollections(pathOfCollections, ref keysColl, ref hashesColl);
			}
			else
			{
				handler.LoadLocalCollections(pathOfCollections, ref keysColl, ref hashesColl);
			}
			handler.Keys = keysColl;
			handler.Hashes = hashesColl;
		}

		public void Open(string pathOfCollections)
		{
			try
			{
				Monitor.Enter(this);
				
				// A second Open while already open does nothing, even with a different path.
				if(!opened)
				{			
					bool encryptedNotLoaded = false;

					// The handler is null after Close, so it is rebuilt from the machine id here.
					if(handler == null)
					{
						handler = new KeysHandler(getEntropy());
					}
					if(handler.Keys == null)
					{
						handler.Keys = new KeysCollection();
					}
					if(handler.Hashes == null)
					{
						handler.Hashes = new HashesCollection();
					}

					try
					{
						// Any failure of the encrypted load, including a missing file, falls
						// through to the plain attempt.
						loadCollections(pathOfCollections, false);
					}
					catch
					{
						encryptedNotLoaded = true;
					}
					if(encryptedNotLoaded)
					{
						// A file that is there but loads in neither form makes Open throw, and is
						// not replaced.
						try
						{
							loadCollections(pathOfCollections, true);
						}
						catch(System.IO.FileNotFoundException)
						{
							encryptedNotLoaded = true;
						}
					}

					// Defaults are added when there is no file yet, or when the logs key or the
					// machine-id hash is absent. After that the collections are always rewritten
					// encrypted, so a plain file becomes encrypted from then on.
					if(encryptedNotLoaded 
						|| !handler.Keys.Contains(STR_KEY_FOR_LOGS) || !handler.Hashes.Contains(STR_HASH_OF_MACHINEID))
					{
						KeysCollection defkeys;
						HashesCollection defhashes;

						// An empty collection is replaced wholly; otherwise only missing names are
						// added, so existing keys keep their values.
						if(handler.Keys.Count == 0)
						{
							handler.Keys = getDefaultKeys();
						}
						else
						{
							defkeys = getDefaultKeys();
							foreach(string keyindx in defkeys.Keys)
							{
								if(!handler.Keys.Contains(keyindx))
								{
									handler.Keys.Add(keyindx, defkeys[keyindx]);
								}
							}
						}
						if(handler.Hashes.Count == 0)
						{
							handler.Hashes = getDefaultHashValues();
						}
						else
						{
							defhashes = getDefaultHashValues();
							foreach(string hashindx in defhashes.Keys)
							{
								if(!handler.Hashes.Contains(hashindx))
								{
									handler.Hashes.Add(hashindx, defhashes[hashindx]);
								}
							}
						}
						handler.SaveLocalEncryptedCollections(pathOfCollections, handler.Keys, handler.Hashes);
					}
					opened = true;
				}
			}
			catch(Exception)
			{
				throw;
			}
			finally
			{
				Monitor.Exit(this);
			}
		}

		public void Close()
		{
			try
			{
				Monitor.Enter(this);
				// Close clears and drops the handler, and the next Open builds a new one.
				if(handler != null && opened)
				{
					if(handler.Keys != null)
					{
						// Clearing first also empties the collection objects for any caller still
						// holding them through Handler.
						handler.Keys.Clear();
					}
					if(handler.Hashes != null)
					{
						handler.Hashes.Clear();
					}
					handler.Keys = null;
					handler.Hashes = null;
					handler = null;
					opened = false;
				}
			}
			catch(Exception)
			{
				throw;
			}
			finally
			{
				Monitor.Exit(this);
			}
		}

		/// <summary>
		/// Requires an open handler and a "KeyForPubUse" key, which comes only from a loaded file
		/// because the defaults add just the logs and app-data keys.
		/// </summary>
		public void GenerateRemoteDistribution(string destinationPath)
		{
			try
			{
				if(!opened)
				{
					throw new ApplicationException("Collections not loaded.");
				}
				handler.SaveRemoteCollections(handler.Keys, handler.Hashes, destinationPath, handler.Keys[STR_KEY_FOR_PUBUSE]);
			}
			catch(Exception)
			{
				throw;
			}
		}
	}
}
