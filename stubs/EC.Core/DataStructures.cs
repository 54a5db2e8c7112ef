// Stand-in for EC.Core, the maker's core library, which is not part of this project: the two
// collections that EncDecHandler keeps.
using System;
using System.Collections;
using System.Collections.Specialized;

namespace EC.Core.DataStructures
{
	/// <summary>
	/// Keys by name, each held as its bytes, in the order they were added.
	/// </summary>
	public class KeysCollection
	{
		private ListDictionary items = new ListDictionary();

		/// <summary>
		/// Adds the key under the name. A name already held keeps the key it holds.
		/// </summary>
		public void Add(string name, byte[] key)
		{
			if(!items.Contains(name))
			{
				items.Add(name, key);
			}
		}
		public bool Contains(string name)
		{
			return items.Contains(name);
		}
		public int Count
		{
			get {return items.Count;}
		}
		/// <summary>
		/// The names of the keys.
		/// </summary>
		public ICollection Keys
		{
			get {return items.Keys;}
		}
		/// <summary>
		/// The key held under the name, or null when there is none.
		/// </summary>
		public byte[] this[string name]
		{
			get {return (byte[])items[name];}
		}
		public void Clear()
		{
			items.Clear();
		}
	}

	/// <summary>
	/// Hash texts by name, in the order they were added.
	/// </summary>
	public class HashesCollection
	{
		private ListDictionary items = new ListDictionary();

		/// <summary>
		/// Adds the hash under the name. A name already held keeps the hash it holds.
		/// </summary>
		public void Add(string name, string hash)
		{
			if(!items.Contains(name))
			{
				items.Add(name, hash);
			}
		}
		public bool Contains(string name)
		{
			return items.Contains(name);
		}
		public int Count
		{
			get {return items.Count;}
		}
		/// <summary>
		/// The names of the hashes.
		/// </summary>
		public ICollection Keys
		{
			get {return items.Keys;}
		}
		/// <summary>
		/// The hash held under the name, or null when there is none.
		/// </summary>
		public string this[string name]
		{
			get {return (string)items[name];}
		}
		public void Clear()
		{
			items.Clear();
		}
	}
}
