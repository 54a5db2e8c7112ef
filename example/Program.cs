using System;
using CyreZo;

namespace CyreZo.Example
{
	/// <summary>
	/// Opens a collections file through EncDecHandler, shows its keys and hashes, and writes the
	/// remote distribution when a second path is given.
	/// </summary>
	class Program
	{
		static int Main(string[] args)
		{
			if(args.Length == 0)
			{
				Console.WriteLine("usage: dotnet run --project example -- <collections file> [<remote distribution file>]");
				return 1;
			}
			try
			{
				EncDecHandler encDec = EncDecHandler.Instance;
				encDec.Open(args[0]);
				Console.WriteLine("IsOpen: " + encDec.IsOpen);
				foreach(string name in encDec.Handler.Keys.Keys)
				{
					Console.WriteLine("key " + name + ": " + encDec.Handler.Keys[name].Length + " bytes");
				}
				foreach(string name in encDec.Handler.Hashes.Keys)
				{
					Console.WriteLine("hash " + name + ": " + encDec.Handler.Hashes[name]);
				}
				if(args.Length > 1)
				{
					encDec.GenerateRemoteDistribution(args[1]);
					Console.WriteLine("remote distribution written to " + args[1]);
				}
				encDec.Close();
			}
			catch(Exception err)
			{
				string message = err.Message;
				if(err.InnerException != null)
				{
					message = message + " " + err.InnerException.Message;
				}
				Console.Error.WriteLine("error: " + message);
				return 1;
			}
			return 0;
		}
	}
}
