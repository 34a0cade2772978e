/*
 * Declares the P/Invoke surface of the native library jl_firmware_upgrade_aw3.dll and turns its
 * status codes into user text. It mirrors JLApi member for member; only the DLL file it binds
 * differs. The static constructor runs before any member is first used and preloads that DLL by
 * full path from LoadDll.DllFolder. LoadDll.FromResources writes embedded native DLLs into that
 * folder, so it should run before this class is touched. The int results map onto the JL_ERROR_
 * constants, and GetErrorMessage turns one into a message.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;

namespace RenlaVia.Utils
{
	/// <summary>
	/// 用于更新aw3主控的API类
	/// </summary>
	internal static class JLAW3Api
	{
		/// <summary>
		/// Used both for the preload path and as every DllImport target. The two must stay
		/// identical so that the imports bind to the module the static constructor loaded.
		/// </summary>
		private const string jlFirmwareUpgradeDll = "jl_firmware_upgrade_aw3.dll";

		/// <summary>
		/// Status codes compared against the native int results. 0 is success, and each failure has
		/// its own negative value; only some of them have dedicated text in GetErrorMessage.
		/// </summary>
		private const int JL_ERROR_SUCCESS = 0;

		private const int JL_ERROR_FAILED = -1;

		private const int JL_ERROR_SDK_MISMATCH = -2;

		private const int JL_ERROR_KEY_MISMATCH = -3;

		private const int JL_ERROR_FIRMWARE_MISMACTHED = -4;

		private const int JL_ERROR_OPEN_DEVICE = -5;

		private const int JL_ERROR_INVALID_FIRMWARE = -6;

		private const int JL_ERROR_ALLOC_MEMORY = -7;

		private const int JL_ERROR_INVALID_PARAMS = -8;

		private const int JL_ERROR_INVALID_DEVICE_INFO = -9;

		private const int JL_ERROR_WRITE = -10;

		private const int JL_ERROR_READ = -11;

		private const int JL_ERROR_BUFFER_TO_SAMLL = -12;

		private const int JL_ERROR_FLASH_TO_SMALL = -13;

		private const int JL_ERROR_ERASE = -14;

		private const int JL_ERROR_CRC = -15;

		private const int JL_ERROR_DATA_CRC = -16;

		private const int JL_ERROR_FINISH = -17;

		private const int JL_ERROR_NO_FIRMWARE = -18;

		private const int JL_ERROR_NOT_SUPPORT = -19;

		private const int JL_ERROR_INIT_DEVICE = -20;

		private const int JL_ERROR_INIT_COMMNICATION = -21;

		private const int JL_ERROR_OUT_OF_DEVICE = -22;

		private const int JL_ERROR_NOT_DESIRED_DEVICE = -23;

		private const int JL_ERROR_NOT_SUPPORT_DEVICE = -24;

		private const int JL_ERROR_CHIP_MISMACTHED = -25;

		private const int JL_ERROR_NO_FIRMWARE_IN_DEVICE = -26;

		private const int JL_ERROR_FIRMWARE_MISMATCHED = -27;

		/// <summary>
		/// The file name is marshaled as an ANSI string (LPStr), matching the A variant of the
		/// Windows loader call.
		/// </summary>
		[DllImport("kernel32")]
		private static extern IntPtr LoadLibraryA([MarshalAs(UnmanagedType.LPStr)] string fileName);

		/// <summary>
		/// Loading by full path puts the module into the process. The later DllImport lookups,
		/// which give only the file name, then bind to that already-loaded copy instead of
		/// searching the default DLL paths.
		/// </summary>
		static JLAW3Api()
		{
			string path = Path.Combine(LoadDll.DllFolder, jlFirmwareUpgradeDll);
			LoadLibraryA(path);
		}

		/// <summary>
		/// Passes a pointer to the array data only, so the uint argument must carry the byte count,
		/// normally pFirmwareData.Length.
		/// </summary>
		[DllImport(jlFirmwareUpgradeDll, CallingConvention = CallingConvention.StdCall)]
		internal static extern int JL_loadUfwData([MarshalAs(UnmanagedType.LPArray)] byte[] pFirmwareData, uint uiFirmwareData);

		[DllImport(jlFirmwareUpgradeDll, CallingConvention = CallingConvention.StdCall)]
		internal static extern int JL_getUfwCrc(ref ushort pu16Crc, ref uint pu32Crc);

		[DllImport(jlFirmwareUpgradeDll, CallingConvention = CallingConvention.StdCall)]
		internal static extern int JL_getUfwDataCrc(ref ushort pu16Crc, ref uint pu32Crc);

		/// <summary>
		/// Each StringBuilder becomes an ANSI buffer sized from its Capacity. Give each one a
		/// capacity of at least the length passed beside it.
		/// </summary>
		[DllImport(jlFirmwareUpgradeDll, CallingConvention = CallingConvention.StdCall)]
		internal static extern int JL_getUfwPidVid([MarshalAs(UnmanagedType.LPStr)] StringBuilder pPid, uint u32PidLength, [MarshalAs(UnmanagedType.LPStr)] StringBuilder pVid, uint u32VidLength);

		/// <summary>
		/// The bool arguments are marshaled as 4-byte Win32 BOOL values by default. The delegate
		/// instance must stay reachable for as long as native code may invoke it, or the garbage
		/// collector can reclaim its thunk.
		/// </summary>
		[DllImport(jlFirmwareUpgradeDll, CallingConvention = CallingConvention.StdCall)]
		internal static extern int JL_upgradeDevice(byte chDrv, bool bEraseAllFlash, bool bReset, JL_upgradeProcessCallback callback);

		[DllImport(jlFirmwareUpgradeDll, CallingConvention = CallingConvention.StdCall)]
		internal static extern int JL_queryDevicePidVid(byte chDrv, [MarshalAs(UnmanagedType.LPStr)] StringBuilder pPid, uint u32PidLength, [MarshalAs(UnmanagedType.LPStr)] StringBuilder pVid, uint u32VidLength);

		/// <summary>
		/// Names the device by a path string instead of a byte; the string is marshaled as ANSI,
		/// the default CharSet for DllImport.
		/// </summary>
		[DllImport(jlFirmwareUpgradeDll, CallingConvention = CallingConvention.StdCall)]
		internal static extern int JL_upgradeDeviceByPath(string pPath, bool bEraseAllFlash, bool bReset, JL_upgradeProcessCallback callback);

		[DllImport(jlFirmwareUpgradeDll, CallingConvention = CallingConvention.StdCall)]
		internal static extern int JL_queryDevicePidVidByPath(string pPath, [MarshalAs(UnmanagedType.LPStr)] StringBuilder pPid, uint u32PidLength, [MarshalAs(UnmanagedType.LPStr)] StringBuilder pVid, uint u32VidLength);

		[DllImport(jlFirmwareUpgradeDll, CallingConvention = CallingConvention.StdCall)]
		internal static extern int JL_queryDeviceDesc(byte chDrv, [MarshalAs(UnmanagedType.LPStr)] StringBuilder pBuffer, uint u32DescBufferLength);

		[DllImport(jlFirmwareUpgradeDll, CallingConvention = CallingConvention.StdCall)]
		internal static extern int JL_queryDeviceDescByPath(string pDevicePath, [MarshalAs(UnmanagedType.LPStr)] StringBuilder pBuffer, uint u32DescBufferLength);

		/// <summary>
		/// These three return void, so their effect cannot be checked through a status code.
		/// </summary>
		[DllImport(jlFirmwareUpgradeDll, CallingConvention = CallingConvention.StdCall)]
		internal static extern void JL_clearPcModeName();

		[DllImport(jlFirmwareUpgradeDll, CallingConvention = CallingConvention.StdCall)]
		internal static extern void JL_setPcModeWaitTime(uint u32WaitTime);

		[DllImport(jlFirmwareUpgradeDll, CallingConvention = CallingConvention.StdCall)]
		internal static extern void JL_addPcModeName(string pName);

		/// <summary>
		/// Only 15 codes, success included, have their own message. Any other value falls to the
		/// default branch, which embeds the number, so JL_ERROR_FAILED (-1) yields "未知错误: -1".
		/// </summary>
		internal static string GetErrorMessage(int code)
		{
			switch (code)
			{
				case JL_ERROR_SUCCESS:
					return "升级成功";
				case JL_ERROR_INVALID_FIRMWARE:
					return "无效的参数";
				case JL_ERROR_NO_FIRMWARE:
					return "没有加载固件";
				case JL_ERROR_OPEN_DEVICE:
					return "打开设备失败";
				case JL_ERROR_NOT_DESIRED_DEVICE:
					return "错误的设备";
				case JL_ERROR_CHIP_MISMACTHED:
					return "固件与芯片不配置";
				case JL_ERROR_NOT_SUPPORT_DEVICE:
					return "不支持的设备";
				case JL_ERROR_INIT_DEVICE:
					return "初始化设备失败";
				case JL_ERROR_INIT_COMMNICATION:
					return "设备通信失败";
				case JL_ERROR_KEY_MISMATCH:
					return "固件KEY与芯片不匹配";
				case JL_ERROR_INVALID_DEVICE_INFO:
					return "无法获取设备信息";
				case JL_ERROR_OUT_OF_DEVICE:
					return "固件需要容量超过FLASH容量";
				case JL_ERROR_WRITE:
					return "下载数据失败";
				case JL_ERROR_NO_FIRMWARE_IN_DEVICE:
					return "设备没有固件";
				case JL_ERROR_FIRMWARE_MISMATCHED:
					return "UFW固件和样机固件不匹配";
				default:
					return string.Format("未知错误: {0}", code);
			}
		}

		/// <summary>
		/// StdCall matches the imports, so native code can call back through the marshaled function
		/// pointer with a progress value.
		/// </summary>
		[UnmanagedFunctionPointer(CallingConvention.StdCall)]
		internal delegate void JL_upgradeProcessCallback(uint u32Progress);
	}
}
