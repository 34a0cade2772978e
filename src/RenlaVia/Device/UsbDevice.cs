using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading;
using RenlaVia.Utils;

namespace RenlaVia.Device
{
    /// <summary>
    /// One HID device with the interfaces UsbEnum found for it. InitDevice opens one interface; a
    /// read thread then raises each input report until the device goes away.
    /// </summary>
    internal class UsbDevice
    {
        internal delegate void InputReportEvent(byte[] report);
        internal delegate void RemovedEvent();

        internal event InputReportEvent deviceInputReport;
        internal event RemovedEvent deviceRemoved;

        private const uint OPEN_EXISTING = 3;
        private const uint FILE_FLAG_OVERLAPPED = 0x40000000;

        internal string DeviceId { get; set; }
        internal string DevicePath { get; set; }
        internal List<NativeMethods.InterfaceDetails> Interfaces { get; } = new List<NativeMethods.InterfaceDetails>();

        private FileStream stream;
        private int inputLength;
        private int outputLength;

        internal bool IsConnected { get; private set; }

        internal void InitDevice(string devicePath)
        {
            close();
            foreach (var details in Interfaces)
            {
                if (details.DevicePath == devicePath)
                {
                    inputLength = details.InReportByteLength;
                    outputLength = details.OutReportByteLength;
                }
            }
            var handle = NativeMethods.CreateFile(devicePath, NativeMethods.GENERIC_READ | NativeMethods.GENERIC_WRITE, 0x3,
                IntPtr.Zero, OPEN_EXISTING, FILE_FLAG_OVERLAPPED, IntPtr.Zero);
            if (handle.IsInvalid)
            {
                Trace.WriteLine("打开设备失败: " + devicePath);
                return;
            }
            var opened = new FileStream(handle, FileAccess.ReadWrite, Math.Max(inputLength, 1), true);
            stream = opened;
            IsConnected = true;
            new Thread(() => ReadLoop(opened)) { IsBackground = true }.Start();
        }

        private void ReadLoop(FileStream input)
        {
            try
            {
                while (true)
                {
                    var report = new byte[inputLength];
                    if (input.Read(report, 0, report.Length) <= 0)
                        break;
                    deviceInputReport?.Invoke(report);
                }
            }
            catch (Exception e)
            {
                Trace.WriteLine("读取设备结束: " + e.Message);
            }
            // A stream that close() replaced or ended is no loss of the device.
            if (IsConnected && stream == input)
            {
                close();
                deviceRemoved?.Invoke();
            }
        }

        internal void close()
        {
            IsConnected = false;
            stream?.Dispose();
            stream = null;
        }

        /// <summary>
        /// Writes one output report: the report id, then buf, padded or cut to the interface's
        /// output report length.
        /// </summary>
        internal bool SetReport(byte reportId, byte[] buf)
        {
            var output = stream;
            if (output == null)
                return false;
            var report = new byte[outputLength > 0 ? outputLength : buf.Length + 1];
            report[0] = reportId;
            Array.Copy(buf, 0, report, 1, Math.Min(buf.Length, report.Length - 1));
            try
            {
                output.Write(report, 0, report.Length);
                return true;
            }
            catch (Exception e)
            {
                Trace.WriteLine("写入设备失败: " + e.Message);
                return false;
            }
        }

        /// <summary>
        /// Firmware data goes out as an output report like any command.
        /// </summary>
        internal bool UpdateReport(byte reportId, byte[] buf)
        {
            return SetReport(reportId, buf);
        }
    }
}
