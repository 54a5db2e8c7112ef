/*
 * Checks the machine id against this Linux machine. The digits before the hyphen must rebuild from
 * /proc/cpuinfo, and the rest must equal the uppercased address of a network device of type 1.
 */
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
			string cpuinfo = File.ReadAllText("/proc/cpuinfo");
			// With model 158, stepping 10 and family 6, the expected digits are "8664" + "40458" +
			// "6".
			Assert.Equal("8664" + (cpuField(cpuinfo, "model") << 8 | cpuField(cpuinfo, "stepping")) + cpuField(cpuinfo, "cpu family"), id.Groups[1].Value);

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

		private static int cpuField(string cpuinfo, string key)
		{
			return int.Parse(Regex.Match(cpuinfo, "^" + key + "\\s*:\\s*([0-9]+)", RegexOptions.Multiline).Groups[1].Value);
		}
	}
}
