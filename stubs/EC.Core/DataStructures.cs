// Stand-in for EC.Core, the maker's core library, which is not part of this project: the two
// collections that EncDecHandler keeps.
using System;
using System.Collections;
using System.Collections.Specialized;

namespace EC.Core.DataStructures
{
	/// <summary>
	/// Entries by name, in the order they were added. Adding a name already held throws.
	/// </summary>
	public abstract class NamedCollection
	{
		protected ListDictionary items = new ListDictionary();

		protected void add(string name, object entry)
		{
			items.Add(name, entry);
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
		/// The names of the entries.
		/// </summary>
		public ICollection Keys
		{
			get {return items.Keys;}
		}
		public void Clear()
		{
			items.Clear();
		}
	}

	/// <summary>
	/// Keys by name, each held as its bytes.
	/// </summary>
	public class KeysCollection : NamedCollection
	{
		public void Add(string name, byte[] key)
		{
			add(name, key);
		}
		/// <summary>
		/// The key held under the name, or null when there is none.
		/// </summary>
		public byte[] this[string name]
		{
			get {return (byte[])items[name];}
		}
	}

	/// <summary>
	/// Hash texts by name.
	/// </summary>
	public class HashesCollection : NamedCollection
	{
		public void Add(string name, string hash)
		{
			add(name, hash);
		}
		/// <summary>
		/// The hash held under the name, or null when there is none.
		/// </summary>
		public string this[string name]
		{
			get {return (string)items[name];}
		}
	}
}
