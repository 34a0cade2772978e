using System;
using System.Runtime.InteropServices;
using System.Text;
using Microsoft.Win32.SafeHandles;

namespace RenlaVia.Utils
{
    /// <summary>
    /// Win32 declarations used by the effect windows, the application and the HID enumeration.
    /// </summary>
    internal static class NativeMethods
    {
        #region user32
        internal const int GWL_EXSTYLE = -20;
        internal const int WS_EX_TOOLWINDOW = 0x80;

        /// <summary>
        /// These enums repeat the values of the constants above. Both must stay equal.
        /// </summary>
        internal enum GetWindowLongFields
        {
            GWL_EXSTYLE = -20,
        }

        internal enum WindowStylesEx
        {
            WS_EX_TOOLWINDOW = 0x80,
        }

        [StructLayout(LayoutKind.Sequential)]
        internal struct POINT
        {
            /// <summary>
            /// Screen coordinates in physical pixels, as GetCursorPos fills them.
            /// </summary>
            public int X;
            public int Y;
        }

        [DllImport("user32.dll", EntryPoint = "GetWindowLongW")]
        internal static extern int GetWindowLong(IntPtr hWnd, int nIndex);

        [DllImport("user32.dll", EntryPoint = "SetWindowLongW")]
        internal static extern int SetWindowLong(IntPtr hWnd, int nIndex, int dwNewLong);

        /// <summary>
        /// ShowCursor moves a display counter up or down by one. The cursor shows only while the
        /// counter is 0 or more, so calls must be paired.
        /// </summary>
        [DllImport("user32.dll")]
        internal static extern int ShowCursor(int bShow);

        [DllImport("user32.dll")]
        internal static extern bool GetCursorPos(out POINT lpPoint);

        [DllImport("user32.dll")]
        internal static extern int SetCursorPos(int x, int y);

        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        internal static extern IntPtr FindWindow(string lpClassName, string lpWindowName);

        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        internal static extern IntPtr SendMessage(IntPtr hWnd, int msg, int wParam, int lParam);

        [DllImport("user32.dll")]
        internal static extern IntPtr GetForegroundWindow();

        [DllImport("user32.dll")]
        internal static extern bool DestroyIcon(IntPtr hIcon);

        [DllImport("gdi32.dll")]
        internal static extern bool DeleteObject(IntPtr hObject);

        /// <summary>
        /// The caller must keep the delegate alive for as long as the hook is installed.
        /// </summary>
        internal delegate IntPtr HookProc(int nCode, IntPtr wParam, IntPtr lParam);

        [DllImport("user32.dll", SetLastError = true)]
        internal static extern IntPtr SetWindowsHookEx(int idHook, HookProc lpfn, IntPtr hMod, uint dwThreadId);

        [DllImport("user32.dll")]
        internal static extern IntPtr CallNextHookEx(IntPtr hhk, int nCode, IntPtr wParam, IntPtr lParam);

        /// <summary>
        /// The sign bit (0x8000) is set while the key is down.
        /// </summary>
        [DllImport("user32.dll")]
        internal static extern short GetKeyState(int nVirtKey);

        [DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
        internal static extern IntPtr GetModuleHandle(string lpModuleName);

        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        internal static extern int GetWindowText(IntPtr hWnd, StringBuilder text, int nMaxCount);

        private const int ENUM_CURRENT_SETTINGS = -1;

        /// <summary>
        /// The fields follow the Win32 DEVMODEW order, including the display variant of its union.
        /// A 32-character Unicode string takes 64 bytes, so any change in order or size misplaces
        /// dmPelsWidth.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct DEVMODE
        {
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)]
            public string dmDeviceName;
            public short dmSpecVersion;
            public short dmDriverVersion;
            public short dmSize;
            public short dmDriverExtra;
            public int dmFields;
            public int dmPositionX;
            public int dmPositionY;
            public int dmDisplayOrientation;
            public int dmDisplayFixedOutput;
            public short dmColor;
            public short dmDuplex;
            public short dmYResolution;
            public short dmTTOption;
            public short dmCollate;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)]
            public string dmFormName;
            public short dmLogPixels;
            public int dmBitsPerPel;
            public int dmPelsWidth;
            public int dmPelsHeight;
            public int dmDisplayFlags;
            public int dmDisplayFrequency;
            public int dmICMMethod;
            public int dmICMIntent;
            public int dmMediaType;
            public int dmDitherType;
            public int dmReserved1;
            public int dmReserved2;
            public int dmPanningWidth;
            public int dmPanningHeight;
        }

        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        private static extern bool EnumDisplaySettings(string deviceName, int modeNum, ref DEVMODE devMode);

        /// <summary>
        /// Physical pixel size of a monitor in its current display mode; size stays as it is when
        /// the monitor cannot be queried.
        /// </summary>
        internal static void GetMonitorSize(string deviceName, ref System.Windows.Size size)
        {
            var mode = new DEVMODE();
            // Win32 reads dmSize to learn which layout it was given. Without it, the call can
            // fail.
            mode.dmSize = (short)Marshal.SizeOf(typeof(DEVMODE));
            if (EnumDisplaySettings(deviceName, ENUM_CURRENT_SETTINGS, ref mode))
            {
                // These are physical pixels, not WPF device-independent units.
                size.Width = mode.dmPelsWidth;
                size.Height = mode.dmPelsHeight;
            }
        }
        #endregion

        #region hid, setupapi, kernel32
        internal const uint GENERIC_READ = 0x80000000;
        internal const uint GENERIC_WRITE = 0x40000000;
        internal const int DIGCF_PRESENT = 0x2;
        internal const int DIGCF_DEVICEINTERFACE = 0x10;

        [StructLayout(LayoutKind.Sequential)]
        internal struct HIDP_CAPS
        {
            public ushort Usage;
            public ushort UsagePage;
            public ushort InputReportByteLength;
            public ushort OutputReportByteLength;
            public ushort FeatureReportByteLength;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 17)]
            public ushort[] Reserved;
            public ushort NumberLinkCollectionNodes;
            public ushort NumberInputButtonCaps;
            public ushort NumberInputValueCaps;
            public ushort NumberInputDataIndices;
            public ushort NumberOutputButtonCaps;
            public ushort NumberOutputValueCaps;
            public ushort NumberOutputDataIndices;
            public ushort NumberFeatureButtonCaps;
            public ushort NumberFeatureValueCaps;
            public ushort NumberFeatureDataIndices;
        }

        [StructLayout(LayoutKind.Sequential)]
        internal struct HIDD_ATTRIBUTES
        {
            /// <summary>
            /// Size must be set to the size of this struct before HidD_GetAttributes is called.
            /// </summary>
            public int Size;
            public ushort VendorID;
            public ushort ProductID;
            public ushort VersionNumber;
        }

        /// <summary>
        /// One HID interface as the enumeration found it; PID 0 means the interface is skipped.
        /// </summary>
        internal struct InterfaceDetails
        {
            public string Manufacturer;
            public string Product;
            public string SerialNumber;
            public string DevicePath;
            public ushort PID;
            public ushort VID;
            public ushort VersionNumber;
            public ushort Usage;
            public ushort UsagePage;
            /// <summary>
            /// HID report lengths include the report id byte, which UsbDevice writes first.
            /// </summary>
            public int InReportByteLength;
            public int OutReportByteLength;
        }

        [StructLayout(LayoutKind.Sequential)]
        internal struct SP_DEVINFO_DATA
        {
            /// <summary>
            /// cbSize must be set to the size of this struct before the SetupDi calls.
            /// </summary>
            public uint cbSize;
            public Guid ClassGuid;
            public uint DevInst;
            public IntPtr Reserved;
        }

        [StructLayout(LayoutKind.Sequential)]
        internal struct SP_DEVICE_INTERFACE_DATA
        {
            public uint cbSize;
            public Guid InterfaceClassGuid;
            public uint Flags;
            public IntPtr Reserved;
        }

        /// <summary>
        /// cbSize must be the size of the native header, not of this struct: 8 on 64-bit, and 6 on
        /// 32-bit with the Unicode functions. A longer path does not fit in 256 characters.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Auto)]
        internal struct SP_DEVICE_INTERFACE_DETAIL_DATA
        {
            public int cbSize;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256)]
            public string DevicePath;
        }

        [DllImport("hid.dll")]
        internal static extern void HidD_GetHidGuid(ref Guid hidGuid);

        /// <summary>
        /// The result is nonzero on success, and the data must be released with
        /// HidD_FreePreparsedData.
        /// </summary>
        [DllImport("hid.dll")]
        internal static extern int HidD_GetPreparsedData(SafeFileHandle hidDeviceObject, ref IntPtr preparsedData);

        [DllImport("hid.dll")]
        private static extern bool HidD_FreePreparsedData(IntPtr preparsedData);

        internal static bool HidD_FreePreparsedData(ref IntPtr preparsedData)
        {
            return HidD_FreePreparsedData(preparsedData);
        }

        [DllImport("hid.dll")]
        internal static extern int HidP_GetCaps(IntPtr preparsedData, ref HIDP_CAPS capabilities);

        [DllImport("hid.dll")]
        internal static extern int HidD_GetAttributes(SafeFileHandle hidDeviceObject, ref HIDD_ATTRIBUTES attributes);

        [DllImport("hid.dll")]
        internal static extern int HidD_GetProductString(SafeFileHandle hidDeviceObject, IntPtr buffer, int bufferLength);

        [DllImport("hid.dll")]
        internal static extern int HidD_GetSerialNumberString(SafeFileHandle hidDeviceObject, IntPtr buffer, int bufferLength);

        [DllImport("hid.dll")]
        internal static extern int HidD_GetManufacturerString(SafeFileHandle hidDeviceObject, IntPtr buffer, int bufferLength);

        /// <summary>
        /// This returns INVALID_HANDLE_VALUE (-1) on failure. A valid list must be released with
        /// SetupDiDestroyDeviceInfoList.
        /// </summary>
        [DllImport("setupapi.dll", CharSet = CharSet.Auto)]
        internal static extern IntPtr SetupDiGetClassDevs(ref Guid classGuid, IntPtr enumerator, IntPtr hwndParent, int flags);

        /// <summary>
        /// This returns false once memberIndex passes the last interface, and that is how the
        /// enumeration ends.
        /// </summary>
        [DllImport("setupapi.dll", SetLastError = true)]
        internal static extern bool SetupDiEnumDeviceInterfaces(IntPtr deviceInfoSet, IntPtr deviceInfoData, ref Guid interfaceClassGuid, uint memberIndex, ref SP_DEVICE_INTERFACE_DATA deviceInterfaceData);

        [DllImport("setupapi.dll", CharSet = CharSet.Auto, SetLastError = true)]
        internal static extern bool SetupDiGetDeviceInterfaceDetail(IntPtr deviceInfoSet, ref SP_DEVICE_INTERFACE_DATA deviceInterfaceData, ref SP_DEVICE_INTERFACE_DETAIL_DATA deviceInterfaceDetailData, int deviceInterfaceDetailDataSize, out uint requiredSize, ref SP_DEVINFO_DATA deviceInfoData);

        [DllImport("setupapi.dll")]
        internal static extern bool SetupDiDestroyDeviceInfoList(IntPtr deviceInfoSet);

        /// <summary>
        /// An invalid result has IsInvalid set. The SafeFileHandle closes the handle when it is
        /// disposed.
        /// </summary>
        [DllImport("kernel32.dll", CharSet = CharSet.Auto, SetLastError = true)]
        internal static extern SafeFileHandle CreateFile(string fileName, uint desiredAccess, uint shareMode, IntPtr securityAttributes, uint creationDisposition, uint flagsAndAttributes, IntPtr templateFile);

        [DllImport("kernel32.dll", SetLastError = true)]
        internal static extern bool DeviceIoControl(SafeFileHandle device, uint ioControlCode, IntPtr inBuffer, uint inBufferSize, IntPtr outBuffer, uint outBufferSize, out uint bytesReturned, IntPtr overlapped);
        #endregion
    }
}
