using System;
using System.IO;
using System.Text.RegularExpressions;
using Xunit;

namespace CyreZo.Tests
{
	public class ECDevicesUtilTests
	{
		[Fact]
		public void MachineIdIsTheProcessorAndAnEthernetAddressOfThisMachine()
		{
			Match id = Regex.Match(ECDevicesUtil.GetMachineId(), "^([0-9]+)-(.+)$");
			Assert.True(id.Success);

			bool found = false;
			foreach(string device in Directory.GetDirectories("/sys/class/net"))
			{
				if(File.ReadAllText(Path.Combine(device, "type")).Trim() == "1")
				{
					found = found || File.ReadAllText(Path.Combine(device, "address")).Trim().ToUpper() == id.Groups[2].Value;
				}
			}
			Assert.True(found);
		}
	}
}
