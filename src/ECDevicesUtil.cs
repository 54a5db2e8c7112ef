/*
 * Builds a machine identifier from Windows API data: the processor fields from GetSystemInfo, and
 * the MAC address of the first Ethernet adapter that GetAdaptersInfo reports. GetMachineId asks
 * for the adapter list's size, allocates unmanaged memory and fills it. It then walks the linked
 * adapter records by hand with IP_ADAPTER_INFO, which reads each field at a fixed byte offset
 * through the MarshalPtr helpers. The processor part comes from the sequential SYSTEM_INFO struct.
 * A volume serial number reader is also offered.
 */
using System;
using System.Runtime.InteropServices;
using System.Text;

namespace CyreZo
{
	/// <summary>
	/// Utility class for getting information about devices.
	/// </summary>
	class ECDevicesUtil
	{

		/// <summary>
		/// Returns the volume serial number as a decimal string, or "" when the API call fails or
		/// throws; the volume name and file system name are read into 256-character buffers and
		/// then discarded.
		/// </summary>
		public static string getVolumeSerialNumber(string strDrive)
		{
			StringBuilder strDriveName = new StringBuilder(256);
			StringBuilder sbFileSys = new StringBuilder(256);
			uint uintVolSrNo;
			uint uintMaxCompLen;
			uint uintFileSysFlags;
			string strVolSrNo = "";
			try
			{
				if(ECWin32Lib.GetVolumeInformation(strDrive, strDriveName, strDriveName.Capacity,
					out uintVolSrNo, out uintMaxCompLen, out uintFileSysFlags, sbFileSys, sbFileSys.Capacity))
				{
					strVolSrNo = uintVolSrNo.ToString();
				}
			}catch{}
			return strVolSrNo;
		}
		/// <summary>
		/// Concatenates the decimal processor type, revision and level with no separator, e.g. type
		/// 586, revision 1 and level 6 give "58616"; returns "" if the call throws.
		/// </summary>
		public static string getProcessorString()
		{
			string strCPU="";
			SYSTEM_INFO uSysInfo = new SYSTEM_INFO();
			
				try
				{
				ECWin32Lib.GetSystemInfo(ref uSysInfo);
				strCPU = uSysInfo.dwProcessorType.ToString() + uSysInfo.wProcessorRevision.ToString() 
					+ uSysInfo.wProcessorLevel.ToString();
				}catch{}
			return strCPU;
		}
		/// <summary>
		/// Formats the first uintLen bytes as two-digit uppercase hex joined by colons, e.g. bytes
		/// 0x0A, 0x1B with length 2 give "0A:1B"; a length of 0 gives "".
		/// </summary>
		private static string getMACString(byte[] arrMacAddr, uint uintLen)
		{
			string strMac = "";
			try
			{
				// If uintLen is larger than the array, the exception is swallowed and the hex
				// built so far is returned, still ending in a colon.
				for(int intI = 0; intI < uintLen; intI++)
				{
					strMac = strMac + arrMacAddr[intI].ToString("X").PadLeft(2, '0').ToUpper() + ":";
				}
				// Drops the colon added after the last byte.
				if(strMac.EndsWith(":") && strMac.Length > 1)
				{
					strMac = strMac.Substring(0, strMac.Length - 1);
				}
			}catch{}
			return strMac;
		}
		/// <summary>
		/// Returns "&lt;processor string&gt;-&lt;MAC&gt;"; the MAC part is empty when no Ethernet
		/// adapter is found or the adapter call does not return 0, e.g. "58616-".
		/// </summary>
		public static string GetMachineId()
		{
			IntPtr buff = IntPtr.Zero;
			IntPtr buffAlloc = IntPtr.Zero;
			int intRet;
			int intReqSize; 
			IP_ADAPTER_INFO uAdapterInfo;
			string ethMACId = "", cpuIdString = "";
			
			try
			{

				// The first call passes a zero buffer only to learn the required size in
				// intReqSize; its return value is overwritten by the second call.
				intReqSize = 0;
				intRet = ECWin32Lib.GetAdaptersInfo(buff, ref intReqSize);
				buff = ECWin32Lib.AllocateMemory((uint)intReqSize);
				// buff is advanced along the list below, so the start of the block is kept
				// separately for freeing.
				buffAlloc = buff;
				intRet = ECWin32Lib.GetAdaptersInfo(buff, ref intReqSize);
		
				if(intRet == 0 && buff != IntPtr.Zero)
				{
					while(buff != IntPtr.Zero)
					{
						uAdapterInfo = new IP_ADAPTER_INFO(buff);
						// Only the first adapter of type MIB_IF_TYPE_ETHERNET supplies the MAC;
						// later ones are skipped once ethMACId is set.
						if(ethMACId.Length == 0 && uAdapterInfo.Type == ECWin32Lib.MIB_IF_TYPE_ETHERNET)
						{
							ethMACId = getMACString(uAdapterInfo.Address, uAdapterInfo.AddressLength);
						}
						// The walk ends when Next is zero (the while test) or points back at the
						// current record, which stops a self-linked entry from looping forever.
						if(buff == uAdapterInfo.Next)
						{
							break;
						}
						else
						{
							buff = uAdapterInfo.Next;
						}
					}
				}
			}		  
			catch(Exception err)
			{
				// Any failure while reading adapters is wrapped, so callers see
				// ApplicationException with the cause inside.
				throw new ApplicationException("Unable to retrieve machine Id.", err);
			}
			finally
			{
				// Runs on success and on failure; DeallocateMemory ignores a zero pointer, so a
				// failed allocation is not freed.
				ECWin32Lib.DeallocateMemory(buffAlloc);
			}

			cpuIdString = getProcessorString();
				
			return cpuIdString + "-" + ethMACId;
		}
	}

	/// <summary>
	/// Reads a 16-byte ASCII address field and cuts it at the first NUL.
	/// </summary>
	class IP_ADDRESS_STRING
	{
		public string String;
		public IP_ADDRESS_STRING(IntPtr ptrSource, int intOffset)
		{
			String = MarshalPtr.getASCIIString(ptrSource, intOffset, 16);
		}
	}
	/// <summary>
	/// One 40-byte list node: next pointer at 0, address at 4, mask at 20, context at 36, which
	/// assumes 4-byte pointers.
	/// </summary>
	class IP_ADDR_STRING
	{
		public IntPtr Next;
		public IP_ADDRESS_STRING IPAddress;
		public IP_ADDRESS_STRING IPMask;
		public int Context;
		public IP_ADDR_STRING(IntPtr ptrSource)
		{
			Next = MarshalPtr.getIntPtr(ptrSource, 0);
			IPAddress = new IP_ADDRESS_STRING(ptrSource, 4);
			IPMask = new IP_ADDRESS_STRING(ptrSource, 20);
			Context = MarshalPtr.getInt(ptrSource, 36);
		}
	}
	/// <summary>
	/// Copies one adapter record out of unmanaged memory at fixed offsets; each embedded address
	/// list node takes 40 bytes, so 428, 468 and 508 hold the IP, gateway and DHCP lists, and 552
	/// and 592 the WINS servers.
	/// </summary>
	class IP_ADAPTER_INFO
	{
		public IntPtr Next;
		public uint ComboIndex;
		public string AdapterName;
		public string Description;
		public uint AddressLength;
		public byte[] Address;
		public uint Index;
		public uint Type;
		public uint DhcpEnabled;
		public IP_ADDR_STRING CurrentIpAddress;
		public IP_ADDR_STRING IpAddressList;
		public IP_ADDR_STRING GatewayList;
		public IP_ADDR_STRING DhcpServer;
		public uint HaveWins;
		public IP_ADDR_STRING PrimaryWinsServer;
		public IP_ADDR_STRING SecondaryWinsServer;
		public int LeaseObtained;
		public int LeaseExpires;
		public IP_ADAPTER_INFO(IntPtr ptrSource)
		{
			Next = MarshalPtr.getIntPtr(ptrSource, 0);
			ComboIndex = MarshalPtr.getUInt(ptrSource, 4);
			AdapterName = MarshalPtr.getASCIIString(ptrSource, 8, 256);
			Description = MarshalPtr.getASCIIString(ptrSource, 268, 128);
			AddressLength = MarshalPtr.getUInt(ptrSource, 400);
			// Always reads MAXLEN_PHYSADDR bytes; AddressLength says how many of them hold the
			// address.
			Address = MarshalPtr.getByteArray(ptrSource, 404, ECWin32Lib.MAXLEN_PHYSADDR);
			Index = MarshalPtr.getUInt(ptrSource, 412);
			Type = MarshalPtr.getUInt(ptrSource, 416);
			DhcpEnabled = MarshalPtr.getUInt(ptrSource, 420);
			IpAddressList = new IP_ADDR_STRING(new IntPtr((int)ptrSource + 428));
			GatewayList = new IP_ADDR_STRING(new IntPtr((int)ptrSource + 428 + 40));
			DhcpServer = new IP_ADDR_STRING(new IntPtr((int)ptrSource + 428 + 40 + 40));
			HaveWins = MarshalPtr.getUInt(ptrSource, 548);
			PrimaryWinsServer = new IP_ADDR_STRING(new IntPtr((int)ptrSource + 552));
			SecondaryWinsServer = new IP_ADDR_STRING(new IntPtr((int)ptrSource + 592));
			LeaseObtained = MarshalPtr.getInt(ptrSource, 632);
			LeaseExpires = MarshalPtr.getInt(ptrSource, 636);
		}
	}

	/// <summary>
	/// Each reader returns a zero value ('\0', 0, a zeroed array or "") when ptrSource is
	/// IntPtr.Zero, otherwise copies bytes from ptrSource plus intOffset and converts them with
	/// BitConverter in the machine's byte order.
	/// </summary>
	class MarshalPtr
	{
		public static char getChar(IntPtr ptrSource, int intOffset)
		{
			byte[] barrMarshal;
			char chrRetVal='\0';
			barrMarshal = new byte[2];
			if(ptrSource != IntPtr.Zero)
			{
				Marshal.Copy(new IntPtr((int)ptrSource + intOffset), barrMarshal, 0, 2);
				chrRetVal = BitConverter.ToChar(barrMarshal, 0);
			}
			return chrRetVal;
		}
		public static byte[] getByteArray(IntPtr ptrSource, int intOffset, int intLen)
		{
			byte[] barrMarshal = new byte[intLen];
			if(ptrSource !=  IntPtr.Zero)
			{
				Marshal.Copy(new IntPtr((int)ptrSource + intOffset), barrMarshal, 0, intLen);
			}
			return barrMarshal;
		}
		public static short getShortInt(IntPtr ptrSource, int intOffset)
		{
			byte[] barrMarshal;
			short shrRetVal = 0;
			barrMarshal = new byte[2];
			if(ptrSource != IntPtr.Zero)
			{
				Marshal.Copy(new IntPtr((int)ptrSource + intOffset), barrMarshal, 0, 2);
				shrRetVal = BitConverter.ToInt16(barrMarshal, 0);
			}
			return shrRetVal;
		}
		public static ushort getUShortInt(IntPtr ptrSource, int intOffset)
		{
			byte[] barrMarshal;
			ushort shrRetVal = 0;
			barrMarshal = new byte[2];
			if(ptrSource != IntPtr.Zero)
			{
				Marshal.Copy(new IntPtr((int)ptrSource + intOffset), barrMarshal, 0, 2);
				shrRetVal = BitConverter.ToUInt16(barrMarshal, 0);
			}
			return shrRetVal;
		}
		public static int getInt(IntPtr ptrSource, int intOffset)
		{
			byte[] barrMarshal;
			int intRetVal = 0;
			barrMarshal = new byte[4];
			if(ptrSource != IntPtr.Zero)
			{
				Marshal.Copy(new IntPtr((int)ptrSource + intOffset), barrMarshal, 0, 4);
				intRetVal = BitConverter.ToInt32(barrMarshal, 0);
			}
			return intRetVal;
		}
		public static long getLong(IntPtr ptrSource, int intOffset)
		{
			byte[] barrMarshal;
			long lngRetVal = 0;
			barrMarshal = new byte[8];
			if(ptrSource != IntPtr.Zero)
			{
				Marshal.Copy(new IntPtr((int)ptrSource + intOffset), barrMarshal, 0, 8);
				lngRetVal = BitConverter.ToInt64(barrMarshal, 0);
			}
			return lngRetVal;
		}
		public static uint getUInt(IntPtr ptrSource, int intOffset)
		{
			byte[] barrMarshal;
			uint uintRetVal = 0;
			barrMarshal = new byte[4];
			if(ptrSource != IntPtr.Zero)
			{
				Marshal.Copy(new IntPtr((int)ptrSource + intOffset), barrMarshal, 0, 4);
				uintRetVal = BitConverter.ToUInt32(barrMarshal, 0);
			}
			return uintRetVal;
		}
		/// <summary>
		/// Reads intCharsToGet UTF-16 characters (twice as many bytes) and cuts at the first NUL;
		/// the data must contain a NUL, since IndexOf returns -1 otherwise and Substring throws.
		/// </summary>
		public static string getUnicodeString(IntPtr ptrSource, int intOffset, int intCharsToGet)
		{
			int intBytesToGet = intCharsToGet * 2;
			byte[] barrMarshal = new byte[intBytesToGet];
			string strRetVal = "";
			if(ptrSource != IntPtr.Zero)
			{
				Marshal.Copy(new IntPtr((int)ptrSource + intOffset), barrMarshal, 0, intBytesToGet);
				strRetVal = Encoding.Unicode.GetString(barrMarshal, 0, barrMarshal.Length);
			}
			if(strRetVal.Length > 0)
			{
				strRetVal = strRetVal.Substring(0, strRetVal.IndexOf('\0'));
			}
			return strRetVal;
		}
		/// <summary>
		/// Reads intCharsToGet single-byte characters and cuts at the first NUL, e.g. bytes
		/// "abc\0\0" give "abc"; as with the Unicode reader, a field with no NUL makes Substring
		/// throw.
		/// </summary>
		public static string getASCIIString(IntPtr ptrSource, int intOffset, int intCharsToGet)
		{
			byte[] barrMarshal = new byte[intCharsToGet];
			string strRetVal = "";
			if(ptrSource != IntPtr.Zero)
			{
				Marshal.Copy(new IntPtr((int)ptrSource + intOffset), barrMarshal, 0, intCharsToGet);
				strRetVal = Encoding.ASCII.GetString(barrMarshal, 0, barrMarshal.Length);
			}
			if(strRetVal.Length > 0)
			{
				strRetVal = strRetVal.Substring(0, strRetVal.IndexOf('\0'));
			}
			return strRetVal;
		}
		/// <summary>
		/// Reads a pointer of the process's own width, so on a 64-bit process it takes 8 bytes.
		/// </summary>
		public static IntPtr getIntPtr(IntPtr ptrSource, int intOffset)
		{
			IntPtr ptrRetVal = IntPtr.Zero;
			if(ptrSource != IntPtr.Zero)
			{
				ptrRetVal = Marshal.ReadIntPtr(ptrSource, intOffset);
			}
			return ptrRetVal;
		}
	}

	/* Win32 API usages. */
	/* http://pinvoke.net/ */
	class ECWin32Lib
	{
		public const uint LMEM_FIXED = 0x0;
		public const uint LMEM_ZEROINIT = 0x40;
		/// <summary>
		/// Fixed, zero-initialised memory; the zero fill means unused parts of the adapter buffer
		/// read as zeros.
		/// </summary>
		public const uint LPTR = (LMEM_FIXED | LMEM_ZEROINIT);

		public const int MAXLEN_PHYSADDR = 8;
		public const int MAX_INTERFACE_NAME_LEN = 256;
		public const int MAXLEN_IFDESCR = 256;
		public const int MIB_IF_TYPE_ETHERNET = 6;
		
		///<summary>
		/// http://msdn.microsoft.com/library/default.asp?url=/library/en-us/fileio/base/getvolumeinformation.asp
		///
		/// http://support.microsoft.com/kb/140365
		///
		/// BOOL GetVolumeInformation(
		/// LPCTSTR lpRootPathName,          // root directory
		/// LPTSTR lpVolumeNameBuffer,       // volume name buffer
		/// DWORD nVolumeNameSize,           // length of name buffer
		/// LPDWORD lpVolumeSerialNumber,    // volume serial number
		/// LPDWORD lpMaximumComponentLength,// maximum file name length
		/// LPDWORD lpFileSystemFlags,       // file system flags
		/// LPTSTR lpFileSystemNameBuffer,   // file system name buffer
		/// DWORD nFileSystemNameSize        // length of file system name buffer
		/// );
		///</summary>
		[DllImport("Kernel32.dll", SetLastError=true, CharSet=CharSet.Auto)]
		public static extern bool GetVolumeInformation(string RootPathName, StringBuilder VolumeNameBuffer, int VolumeNameSize, out UInt32 VolumeSerialNumber, out UInt32 MaximumComponentLength, out UInt32 FileSystemFlags, StringBuilder FileSystemNameBuffer, int nFileSystemNameSize);

		/// <summary>
		/// http://msdn.microsoft.com/library/default.asp?url=/library/en-us/winmsg/winmsg/getsysteminfo.asp
		/// VOID GetSystemInfo( LPSystemInfo lpSystemInfo);
		/// </summary>
		[DllImport("kernel32.dll")]
		public static extern void GetSystemInfo([MarshalAs(UnmanagedType.Struct)]ref SYSTEM_INFO lpSystemInfo);

		/// <summary>
		/// http://msdn.microsoft.com/library/default.asp?url=/library/en-us/iphlp/iphlp/getadaptersinfo.asp
		/// 
		/// DWORD GetAdaptersInfo(PIP_ADAPTER_INFO pAdapterInfo, PULONG pOutBufLen);
		/// </summary>
		[DllImport("iphlpapi.dll")]
		public static extern int GetAdaptersInfo(IntPtr pAdapterInfo, ref int pOutBufLen);

		/// <summary>
		/// http://msdn.microsoft.com/library/default.asp?url=/library/en-us/iphlp/iphlp/getiftable.asp
		/// DWORD GetIfTable(pIfTable, pdwSize, bOrder);
		/// </summary>
		[DllImport("IPHlpApi.dll")]
		public static extern uint GetIfTable(IntPtr pIfTable, ref uint pdwSize, bool bOrder);

		[DllImport("kernel32.dll")]
		public static extern IntPtr LocalAlloc(uint uFlags, uint Bytes);

		[DllImport("kernel32.dll")]
		public static extern IntPtr LocalFree(IntPtr hMem);

		/// <summary>
		/// Returns IntPtr.Zero when LocalAlloc fails.
		/// </summary>
		public static IntPtr AllocateMemory(uint uintSize)
		{
			return LocalAlloc(LPTR, uintSize);
		}

		public static void DeallocateMemory(IntPtr ptrSource)
		{
			if(ptrSource != IntPtr.Zero)
			{
				LocalFree(ptrSource);
			}
		}
	}

	/// <summary>
	/// Pointer-sized fields are declared as 4-byte uint, so this layout lines up with the native
	/// structure only where pointers are 4 bytes.
	/// </summary>
	[StructLayout(LayoutKind.Sequential)]
	struct SYSTEM_INFO
	{
		internal _PROCESSOR_INFO_UNION uProcessorInfo;
		public uint dwPageSize;
		public uint lpMinimumApplicationAddress;
		public uint lpMaximumApplicationAddress;
		public uint dwActiveProcessorMask;
		public uint dwNumberOfProcessors;
		public uint dwProcessorType;
		public uint dwAllocationGranularity;
		public ushort wProcessorLevel;
		public ushort wProcessorRevision;
	}
	/// <summary>
	/// Overlays dwOemId with its low two bytes (architecture) and next two bytes (reserved) at the
	/// same address.
	/// </summary>
	[StructLayout(LayoutKind.Explicit)]
	struct _PROCESSOR_INFO_UNION
	{
		[FieldOffset(0)]
		internal uint dwOemId;
		[FieldOffset(0)]
		internal ushort wProcessorArchitecture;
		[FieldOffset(2)]
		internal ushort wReserved;
	}
}
