/*
 * Lists present HID interfaces through SetupDi and keeps those whose device path contains the
 * requested VID. Each kept interface is opened to read its attributes, report capabilities and
 * strings. Interfaces are then grouped into UsbDevice objects, keyed by an instance id cut from
 * the path. Enumerate repeats this for each VID and keeps the interfaces that match the VID, an
 * allowed PID, the usage page and the usage, unless their path is a key in filter. Each kept
 * interface initializes its device.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using RenlaVia.Utils;
using Microsoft.Win32.SafeHandles;
using System.Runtime.InteropServices;
using System.Globalization;
using System.Text.RegularExpressions;

namespace RenlaVia.Device
{
    class UsbEnum
    {
        internal UsbEnum()
        {
        }

        private bool stringIsInteger(string val)
        {
            // Parses with integer number styles into a double that is thrown away; only whether
            // the parse succeeded is returned.
            return double.TryParse(val, NumberStyles.Integer, CultureInfo.CurrentCulture, out double res);
        }

        private NativeMethods.HIDP_CAPS getCapabilities(SafeFileHandle handle)
        {
            NativeMethods.HIDP_CAPS caps = new NativeMethods.HIDP_CAPS();

            IntPtr pPreparsedData = new IntPtr();
            // When the preparsed data can't be obtained, caps keeps its default zero fields.
            // Otherwise the data is freed right after HidP_GetCaps.
            if (NativeMethods.HidD_GetPreparsedData(handle, ref pPreparsedData) != 0)
            {
                NativeMethods.HidP_GetCaps(pPreparsedData, ref caps);
                NativeMethods.HidD_FreePreparsedData(ref pPreparsedData);
            }

            return caps;
        }

        private NativeMethods.InterfaceDetails getInterfaceDetail(SafeFileHandle handle)
        {
            NativeMethods.InterfaceDetails details = new NativeMethods.InterfaceDetails();
            NativeMethods.HIDP_CAPS caps = this.getCapabilities(handle);

            NativeMethods.HIDD_ATTRIBUTES hidAttr = new NativeMethods.HIDD_ATTRIBUTES();
            // A failed attribute query returns default details with PID 0, which
            // GetConnectedDevices uses to skip the interface.
            if (NativeMethods.HidD_GetAttributes(handle, ref hidAttr) == 0)
                return details;

            string prodName = "";
            string serNum = "";
            string manName = "";

            // One 126-byte unmanaged buffer serves all three string queries; each successful call
            // overwrites it, and it is freed once they finish.
            IntPtr ptrBuffer = Marshal.AllocHGlobal(126);

            if (NativeMethods.HidD_GetProductString(handle, ptrBuffer, 126) != 0)
                prodName = Marshal.PtrToStringAuto(ptrBuffer);

            if (NativeMethods.HidD_GetSerialNumberString(handle, ptrBuffer, 126) != 0)
                serNum = Marshal.PtrToStringAuto(ptrBuffer);

            if (NativeMethods.HidD_GetManufacturerString(handle, ptrBuffer, 126) != 0)
                manName = Marshal.PtrToStringAuto(ptrBuffer);

            Marshal.FreeHGlobal(ptrBuffer);

            // Manufacturer and product are mapped from null to empty; the serial number is stored
            // as read.
            details.Manufacturer = manName == null ? "" : manName;
            details.Product = prodName == null ? "" : prodName;
            details.PID = hidAttr.ProductID;
            details.VID = hidAttr.VendorID;
            details.VersionNumber = hidAttr.VersionNumber;
            details.InReportByteLength = caps.InputReportByteLength;
            details.OutReportByteLength = caps.OutputReportByteLength;
            details.Usage = caps.Usage;
            details.UsagePage = caps.UsagePage;
            details.SerialNumber = serNum;

            return details;
        }

        private string getDeviceInstanceId(string devicePath)
        {
            // Returns the first match of '#', digits, '&', hex or comma characters, '&', digits
            // (for example "#7&1a2b3c&0"), or "" when there is none, so all paths without a match
            // share one key.
            foreach (Match m in Regex.Matches(devicePath, @"#\d+&[0-9,a-f]+&\d+"))
                return m.Value;

            return "";
        }

        internal UsbDevice[] GetConnectedDevices(ushort vid)
        {
            var devices = new Dictionary<string, UsbDevice>();
            NativeMethods.SP_DEVINFO_DATA devInfoData = new NativeMethods.SP_DEVINFO_DATA();
            NativeMethods.SP_DEVICE_INTERFACE_DATA ifaceData = new NativeMethods.SP_DEVICE_INTERFACE_DATA();

            devInfoData.cbSize = (uint)Marshal.SizeOf<NativeMethods.SP_DEVINFO_DATA>(devInfoData);
            ifaceData.cbSize = (uint)Marshal.SizeOf<NativeMethods.SP_DEVICE_INTERFACE_DATA>(ifaceData);

            Guid hidGuid = new Guid();
            NativeMethods.HidD_GetHidGuid(ref hidGuid);

            IntPtr deviceInfoSet = NativeMethods.SetupDiGetClassDevs(ref hidGuid, IntPtr.Zero, IntPtr.Zero,
                NativeMethods.DIGCF_PRESENT | NativeMethods.DIGCF_DEVICEINTERFACE);

            NativeMethods.SP_DEVICE_INTERFACE_DETAIL_DATA detailData = new NativeMethods.SP_DEVICE_INTERFACE_DETAIL_DATA();

            // cbSize must be the fixed header size that SetupDiGetDeviceInterfaceDetail expects
            // for the native pointer width, not the size of the whole struct.
            if (IntPtr.Size == 8)
                detailData.cbSize = 8;
            else
                detailData.cbSize = 4 + Marshal.SystemDefaultCharSize;

            int i = -1;
            bool doContinue = true;
            int error = 0;
            // For example, vid 0x1A2B gives "vid_1a2b"; the comparison below ignores case.
            string matchVIDStr = string.Format("vid_{0:x4}", vid);

            while (doContinue)
            {
                i += 1;
                // Indexes run from 0 until the call returns false, which ends the loop.
                doContinue = NativeMethods.SetupDiEnumDeviceInterfaces(deviceInfoSet, IntPtr.Zero, ref hidGuid, (uint)i, ref ifaceData);

                error = Marshal.GetLastWin32Error();

                if (!doContinue)
                    break;

                uint size = 0;
                // A fixed 256 is passed as the buffer size, and neither the return value nor size
                // is checked.
                NativeMethods.SetupDiGetDeviceInterfaceDetail(deviceInfoSet, ref ifaceData, ref detailData, 256, out size, ref devInfoData);

                string path = detailData.DevicePath;

                // The check requires a match at any position after index 0.
                if (path.IndexOf(matchVIDStr, StringComparison.OrdinalIgnoreCase) > 0)
                {
                    // Opens with read and write share mode (0x3) and OPEN_EXISTING (0x3). An
                    // invalid handle skips the interface.
                    SafeFileHandle hFile = NativeMethods.CreateFile(path, NativeMethods.GENERIC_READ | NativeMethods.GENERIC_WRITE, 0x3,
                        IntPtr.Zero, 0x3, 0, IntPtr.Zero);

                    if (!hFile.IsInvalid)
                    {

                        NativeMethods.InterfaceDetails details = this.getInterfaceDetail(hFile);
                        // The handle is closed as soon as details are read, so devices keep only
                        // the path.
                        hFile.Close();

                        if (details.PID != 0)
                        {
                            string instanceId = this.getDeviceInstanceId(path);

                            // The first interface seen for an instance id creates the device and
                            // gives it that interface's serial number and path. Later interfaces
                            // are only appended.
                            if (!devices.TryGetValue(instanceId, out UsbDevice dev))
                            {
                                dev = new UsbDevice();
                                devices[instanceId] = dev;
                                dev.DeviceId = details.SerialNumber;
                                dev.DevicePath = path;
                            }

                            details.DevicePath = path;

                            dev.Interfaces.Add(details);
                        }
                    }
                }

            }

            NativeMethods.SetupDiDestroyDeviceInfoList(deviceInfoSet);

            return devices.Values.ToArray();
        }

        /// <summary>
        /// filter is used only as a set of paths to skip; its bool values are not read. The PID
        /// array for each VID becomes a lookup dictionary.
        /// </summary>
        internal List<UsbDevice> Enumerate(Dictionary<string, bool> filter, Dictionary<ushort, ushort[]> VidPids, ushort usage, ushort usagePage)
        {
            List<UsbDevice> connected = new List<UsbDevice>();

            foreach (var kv in VidPids)
            {
                ushort vid = kv.Key;

                var valid_pid = new Dictionary<ushort, bool>();

                foreach (var pid in kv.Value)
                    valid_pid[pid] = true;

                // Each VID gets its own UsbEnum and a separate SetupDi enumeration.
                var enumerator = new UsbEnum();
                UsbDevice[] hids = enumerator.GetConnectedDevices(vid);

                if (hids.Length == 0)
                    continue;

                foreach (UsbDevice hid in hids)
                {
                    foreach (NativeMethods.InterfaceDetails details in hid.Interfaces)
                    {
                        if (details.VID == vid && details.UsagePage == usagePage && details.Usage == usage && valid_pid.ContainsKey(details.PID) && !filter.ContainsKey(details.DevicePath))
                        {
                            string device_desc = string.Format("发现设备 PID: {0:X}, VID: {1:X}, UsagePage: {3:X2}, Usage: {2:X4}, InLen: {4}, OutLen: {5}",
                                details.PID, details.VID, details.UsagePage, details.Usage, details.InReportByteLength, details.OutReportByteLength);

                            // The matching interface's path is handed to InitDevice and then
                            // replaces the path stored during enumeration.
                            hid.InitDevice(details.DevicePath);
                            hid.DevicePath = details.DevicePath;
                            connected.Add(hid);
                        }
                    }
                }
            }

            return connected;
        }
    }
}
