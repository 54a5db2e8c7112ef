// Stand-in for EC.Core, the maker's core library, which is not part of this project: the
// enums that EncDecHandler passes, and the namespaces it names that hold nothing it uses.
using System;

namespace EC.Core.Misc
{
	/// <summary>
	/// Algorithms of the symmetric keys that KeysHandler creates.
	/// </summary>
	public enum KeyAlgorithms
	{
		AES
	}

	/// <summary>
	/// Key sizes in bits.
	/// </summary>
	public enum SizeOfKey
	{
		AES256 = 256
	}

	/// <summary>
	/// How a hash is written as text.
	/// </summary>
	public enum HashEncoding
	{
		Base64
	}

	/// <summary>
	/// Algorithms of the hashes that KeysHandler creates.
	/// </summary>
	public enum HashAlgorithms
	{
		MD5
	}
}

namespace EC.Core.Issue
{
}

namespace EC.Core.Communications
{
}

namespace EC.Core.DistributedServices
{
}
