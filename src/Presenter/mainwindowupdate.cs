/*
 * Runs a firmware upgrade on a background thread: the user picks an upgrade file, the file is
 * size-checked, and a worker thread finds the device's chip and sends it down one of two
 * near-identical paths that differ only in the API class they call and their timeouts. Each path
 * loads the file into the native API and reads its PID/VID. Over HID, it confirms the device
 * reports the same PID/VID, switches the device into update mode and waits for a new removable
 * drive to appear. It then checks the PID/VID again on that drive and runs the upgrade. A separate
 * HID path, DeviceUpdateThread, instead erases, writes in chunks and verifies, polling the shared
 * updateStatus field between steps. Every exit path re-enables the buttons through the Dispatcher,
 * because the work runs off the UI thread.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using RenlaVia.Model;
using RenlaVia.Device;
using RenlaVia.Utils;
using Microsoft.Win32;
using System.Diagnostics;

namespace Presenter
{
    /// <summary>
    /// MainWindow.xaml 的交互逻辑
    /// </summary>
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Starts an upgrade from the UI thread. An empty drive means the device must be switched
        /// into update mode and its drive found; an empty chip means the chip model must be asked
        /// for over HID. Both cases are handled on the worker thread.
        /// </summary>
        private void JLUpdateClick(bool dongle, bool profileUpdate, bool macUpdate, string drive, string chip)
        {
            // Buttons stay disabled until a worker path or an early return below re-enables them,
            // so only one upgrade can be started at a time.
            moreButtonsEnable(false);
            String filters = "升级文件(*.ufw)|*.ufw|所有文件(*.*)|*.*";
            OpenFileDialog fileDialog = new OpenFileDialog()
            {
                Multiselect = false,
                DefaultExt = ".ufw",
                Filter = filters
            };
            // ShowDialog returns a nullable bool; only an explicit false (cancel) is caught here,
            // and the buttons must be re-enabled before returning.
            if (fileDialog.ShowDialog() == false)
            {
                moreButtonsEnable(true);
                return;
            }

            FileInfo sysFileInfo = new FileInfo(fileDialog.FileName);
            // Accepts sizes above 16 KiB up to and including 2 MiB: a 16384-byte file is rejected,
            // 16385 is accepted, 2097152 is accepted and 2097153 is rejected.
            if (sysFileInfo.Length <= 16 * 1024 || sysFileInfo.Length > 2 * 1024 * 1024)
            {
                MessageBox.Show("文件大小错误", "错误", MessageBoxButton.OK, MessageBoxImage.Error);
                Trace.WriteLine(string.Format("文件大小错误: {0}", fileDialog.FileName));
                moreButtonsEnable(true);
                return;
            }
            // Shown before the thread starts, so the prompt is visible while the worker detects
            // the chip.
            UpdatePrompt("升级准备中...", Visibility.Visible);

            UpdateArg arg = new UpdateArg();
            arg.Dongle = dongle;
            arg.Filename = fileDialog.FileName;
            arg.Profile = profileUpdate;
            arg.Mac = macUpdate;
            arg.Drive = drive;
            arg.Chip = chip;
            arg.Version = 0;
            // Resets the shared status to Init so that polling loops in the worker do not see a
            // code left over from an earlier run.
            updateStatus = new UpdateStatus((byte)UpdateStatus.enumCode.UpdateStatusCodeInit);
            // UpdateThread blocks on sleeps and native calls, so it must not run on the UI thread;
            // the UpdateArg is passed as the thread's object parameter.
            Thread update = new Thread(UpdateThread);
            update.Start(arg);
        }

        /// <summary>
        /// Worker entry point. It settles the chip model, then hands the same UpdateArg to the AW3
        /// or the default upgrade routine on this thread. All UI work goes through the Dispatcher.
        /// </summary>
        private void UpdateThread(Object param)
        {
            // Guards the object parameter; without a valid UpdateArg the buttons are re-enabled
            // and the worker ends.
            if (!(param is UpdateArg))
            {
                this.Dispatcher.BeginInvoke((Action)(() =>
               {
                   moreButtonsEnable(true);
                   UpdatePrompt("升级参数错误...", Visibility.Hidden);
               })
                    );
                Trace.WriteLine("升级请求参数错误");
                return;
            }
            UpdateArg arg = (UpdateArg)param;
            String chip = arg.Chip;
            // An empty chip means the caller did not name one, so the model is requested from the
            // dongle or remote and then polled.
            if (chip.Length == 0)
            {
                bool dongle = arg.Dongle;
                // The Get call only sends the request; the answer is picked up by ReadJlChip in
                // the loop below, which is why the loop sleeps before each read.
                DeviceHid.GetJlChip(dongle ? HidDeviceType.Dongle : HidDeviceType.Remote);
                // retry-- > 0 starting at 50 runs the body 50 times, each after a 200 ms sleep, so
                // the device gets about 10 seconds to answer.
                int retry = 50;
                while (retry-- > 0)
                {
                    Thread.Sleep(200);
                    chip = DeviceHid.ReadJlChip(dongle ? HidDeviceType.Dongle : HidDeviceType.Remote);
                    if (chip.Length > 0) break;
                }
                if (chip.Length == 0)
                {
                    this.Dispatcher.BeginInvoke((Action)(() =>
                   {
                       moreButtonsEnable(true);
                       UpdatePrompt("未检查到主芯片...", Visibility.Hidden);
                   })
                        );
                    Trace.WriteLine("未检查到主芯片");
                    return;
                }
                // Stored back into arg so the chosen upgrade routine sees the detected chip.
                arg.Chip = chip;
            }
            // Invoke (not BeginInvoke) waits until the prompt is set, so it shows before the long
            // native upgrade calls start.
            this.Dispatcher.Invoke(new Action(() =>
           {
               UpdatePrompt("升级进行中...", Visibility.Visible);
           })
            );
            Trace.WriteLine("待升级设备主芯片型号: " + chip);
            // Only these two exact chip strings take the AW3 path; any other non-empty string goes
            // to the default path.
            if (chip == "AW31N" || chip == "AW30N")
            {
                DeviceJLAW3UpdateThread(arg);
            }
            else
            {
                DeviceJLUpdateThread(arg);
            }
        }

        /// <summary>
        /// Reports an UpdateStatus failure from the worker. The work is queued onto the UI thread
        /// because the worker cannot touch controls, and the modal box runs there while the worker
        /// has already returned.
        /// </summary>
        private void DeviceUpdateError(UpdateStatus status)
        {
            this.Dispatcher.BeginInvoke((Action)(() =>
           {
               UpdatePrompt(status.GetString(), Visibility.Visible);
               MessageBox.Show(status.GetString(), "错误", MessageBoxButton.OK, MessageBoxImage.Error);
               UpdatePrompt("", Visibility.Hidden);
               moreButtonsEnable(true);
           })
            );
        }

        /// <summary>
        /// Turns a native result code into a message, queues the error box and button re-enable on
        /// the UI thread, and returns the message at once so the caller can log it without waiting
        /// for the dialog.
        /// </summary>
        private String DeviceJLUpdateError(int code)
        {
            String status = JLApi.GetErrorMessage(code);
            this.Dispatcher.BeginInvoke((Action)(() =>
           {
               UpdatePrompt(status, Visibility.Visible);
               MessageBox.Show(status, "错误", MessageBoxButton.OK, MessageBoxImage.Error);
               UpdatePrompt(status, Visibility.Hidden);
               moreButtonsEnable(true);
           })
            );
            return status;
        }

        /// <summary>
        /// Same UI reporting as DeviceJLUpdateError, for a message built by the caller rather than
        /// a native result code.
        /// </summary>
        private void DeviceJLUpdateErrorString(String status)
        {
            this.Dispatcher.BeginInvoke((Action)(() =>
           {
               UpdatePrompt(status, Visibility.Visible);
               MessageBox.Show(status, "错误", MessageBoxButton.OK, MessageBoxImage.Error);
               UpdatePrompt(status, Visibility.Hidden);
               moreButtonsEnable(true);
           })
            );
        }

        /// <summary>
        /// Default upgrade routine. It loads the file, checks that the device's PID/VID matches the
        /// file, brings up the update drive, then upgrades through that drive's letter. Any failure
        /// reports an error and returns early, leaving the buttons re-enabled by the error helper.
        /// </summary>
        private void DeviceJLUpdateThread(Object param)
        {
            if (!(param is UpdateArg))
            {
                this.Dispatcher.BeginInvoke((Action)(() =>
               {
                   moreButtonsEnable(true);
                   UpdatePrompt("升级中...", Visibility.Hidden);
               })
                    );
                Trace.WriteLine("参数错误");
                return;
            }
            UpdateArg arg = (UpdateArg)param;

            // The whole file is read into memory; the earlier size check keeps it at most 2 MiB,
            // so the int cast of the length cannot overflow.
            Byte[] sysFileData;
            using (FileStream sysFileStream = new FileStream(arg.Filename, FileMode.Open, FileAccess.Read))
            {
                using (BinaryReader sysFileReader = new BinaryReader(sysFileStream))
                {
                    sysFileData = sysFileReader.ReadBytes((int)sysFileStream.Length);
                }
            }
            Int32 result;
            // Loads the file data into the native API; the later CRC and PID/VID queries take no
            // file argument and read from this loaded data, so this call must come first.
            result = JLApi.JL_loadUfwData(sysFileData, (UInt32)sysFileData.Length);
            if (result != 0)
            {
                String status = DeviceJLUpdateError(result);
                Trace.WriteLine(String.Format("升级失败: {0}", status));
                return;
            }


            UInt16 sysFileCrc16 = 0;
            UInt32 sysFileLength = 0;
            // CRC and length are fetched as a check that the loaded data is valid; the values
            // themselves are not used further here.
            result = JLApi.JL_getUfwDataCrc(ref sysFileCrc16, ref sysFileLength);
            if (result != 0)
            {
                String status = DeviceJLUpdateError(result);
                Trace.WriteLine(String.Format("升级失败: {0}", status));
                return;
            }

            StringBuilder sysFilePid = new StringBuilder(64);
            StringBuilder sysFileVid = new StringBuilder(64);
            // The PID buffer holds 64 characters; the VID buffer is given 4 as its size.
            result = JLApi.JL_getUfwPidVid(sysFilePid, 64, sysFileVid, 4);
            if (result != 0)
            {
                String status = DeviceJLUpdateError(result);
                Trace.WriteLine(String.Format("升级失败: {0}", status));
                return;
            }
            // The PID is trimmed and the VID cut to its first four characters, so both compare
            // against the HID and drive readings below in the same form.
            String sysFilePidString = sysFilePid.ToString().Trim();
            String sysFileVidString = sysFileVid.ToString().Substring(0, 4);
            Trace.WriteLine(String.Format("升级文件PID: {0}, VID: {1}", sysFilePidString, sysFileVidString));

            // A non-empty drive from the caller skips the HID handshake and the disk discovery,
            // going straight to the drive check.
            String diskName = arg.Drive;
            if (diskName.Length == 0)
            {
                // As with the chip query, these calls only request the PID and VID; the loop reads
                // the replies. The 100 ms gap separates the two requests.
                DeviceHid.GetJlPid(arg.Dongle ? HidDeviceType.Dongle : HidDeviceType.Remote);
                Thread.Sleep(100);
                DeviceHid.GetJlVid(arg.Dongle ? HidDeviceType.Dongle : HidDeviceType.Remote);
                // Up to 15 polls, 200 ms apart, about 3 seconds. The VID is read only after the
                // PID matches, and a match stops the loop at once.
                int retry = 15;
                bool pidvidMatch = false;
                while (retry-- > 0)
                {
                    Thread.Sleep(200);
                    if (DeviceHid.ReadJlPid(arg.Dongle ? HidDeviceType.Dongle : HidDeviceType.Remote) == sysFilePidString)
                    {
                        if (DeviceHid.ReadJlVid(arg.Dongle ? HidDeviceType.Dongle : HidDeviceType.Remote) == sysFileVidString)
                        {
                            pidvidMatch = true;
                            break;
                        }
                    }
                }
                // A device that never reports the file's PID/VID is treated as the wrong target,
                // and update mode is not entered.
                if (!pidvidMatch)
                {
                    String status = "固件和设备不匹配，请检查升级文件是否选择正确!";
                    DeviceJLAW3UpdateErrorString(status);
                    Trace.WriteLine(String.Format("升级失败: {0}", status));
                    return;
                }

                // Snapshot of removable drives taken before switching modes, so a drive that
                // appears afterwards can be told apart from ones already attached.
                List<String> removableDisks = new List<string>();
                DriveInfo[] drives = DriveInfo.GetDrives();
                foreach (DriveInfo drive in drives)
                {
                    if (drive.DriveType == DriveType.Removable)
                    {
                        removableDisks.Add(drive.Name);
                    }
                }


                // After this the device is expected to show up as a new removable drive. The loop
                // below checks once a second, up to 15 times, for about 15 seconds.
                DeviceHid.SetUpdateMode(arg.Dongle ? HidDeviceType.Dongle : HidDeviceType.Remote);
                retry = 15;
                bool diskChanged = false;
                while (retry-- > 0)
                {
                    Thread.Sleep(1000);

                    List<String> removableDisksNow = new List<string>();
                    DriveInfo[] drivesNow = DriveInfo.GetDrives();
                    foreach (DriveInfo drive in drivesNow)
                    {
                        if (drive.DriveType == DriveType.Removable)
                        {
                            removableDisksNow.Add(drive.Name);
                        }
                    }
                    // Only a change in the count of removable drives counts as a change. A drive
                    // swapped for another in the same second would keep the count equal and go
                    // unnoticed.
                    if (removableDisks.Count != removableDisksNow.Count)
                    {
                        foreach (String name1 in removableDisksNow)
                        {
                            // A name in the new list is new only if no name in the snapshot equals
                            // it. For example, with a snapshot of D:\ and a new list of D:\ and
                            // E:\, E:\ is picked.
                            bool isNew = true;
                            foreach (String name in removableDisks)
                            {
                                if (name1 == name)
                                {
                                    isNew = false;
                                }
                            }
                            // If the count fell because a drive was removed, every name is known,
                            // no disk is picked, and diskName stays empty; the check after the
                            // loop catches that case.
                            if (!isNew) continue;
                            Trace.WriteLine(String.Format("发现磁盘: {0}", name1));
                            diskName = name1;
                            break;
                        }
                        // Set on any count change, even when no new name was found, so the loop
                        // stops at the first change.
                        diskChanged = true;
                        break;
                    }
                }
                if (!diskChanged)
                {
                    String status = "等待设备进入升级模式超时!";
                    DeviceJLUpdateErrorString(status);
                    Trace.WriteLine(String.Format("升级失败: {0}", status));
                    return;
                }
            }
            // Reached with an empty name when a drive was removed rather than added, or when the
            // caller passed no drive and discovery found nothing.
            if (diskName.Length == 0)
            {
                String status = "等待设备进入升级模式，未找到设备!";
                DeviceJLUpdateErrorString(status);
                Trace.WriteLine(String.Format("升级失败: {0}", status));
                return;
            }
            // A one-second pause before the drive is queried.
            Thread.Sleep(1000);
            StringBuilder jlPid = new StringBuilder(64);
            StringBuilder jlVid = new StringBuilder(64);
            // The native API takes the drive letter as a byte: for "E:\" the first character 'E'
            // gives 69.
            Byte driveNumber = (Byte)diskName[0];
            // Reads the PID/VID from the device's update drive, with the same buffer sizes as the
            // file query.
            result = JLApi.JL_queryDevicePidVid(driveNumber, jlPid, 64, jlVid, 4);
            if (result != 0)
            {
                String status = DeviceJLUpdateError(result);
                Trace.WriteLine(String.Format("升级失败: {0}", status));
                return;
            }
            String jlPidString = jlPid.ToString().Trim();
            String jlVidString = jlVid.ToString().Substring(0, 4);
            Trace.WriteLine(String.Format("升级设备PID: {0}, VID: {1}", jlPidString, jlVidString));
            // A second match check against the drive itself. When the caller passed the drive
            // directly, this is the only check that the device matches the file.
            if (sysFilePidString != jlPidString || sysFileVidString != jlVidString)
            {
                String status = "固件和设备不匹配，请检查升级文件是否选择正确!";
                DeviceJLUpdateErrorString(status);
                Trace.WriteLine(String.Format("升级失败: {0}", status));
                return;
            }
            // The native upgrade calls this with a progress percentage, from the upgrade thread,
            // so each call is queued to the UI thread to update the prompt.
            JLApi.JL_upgradeProcessCallback jlCall = (percent) =>
            {
                this.Dispatcher.BeginInvoke((Action)(() =>
               {
                   UpdatePrompt(String.Format("升级更新中({0}%)...", percent), Visibility.Visible);
               })
                );
            };
            // Blocks this worker until the upgrade finishes, reporting progress through jlCall;
            // the two flags are passed as they stand.
            result = JLApi.JL_upgradeDevice(driveNumber, false, true, jlCall);
            if (result != 0)
            {
                String status = DeviceJLUpdateError(result);
                Trace.WriteLine(String.Format("升级失败: {0}", status));
                return;
            }
            this.Dispatcher.BeginInvoke((Action)(() =>
            {
            UpdatePrompt("升级完成!", Visibility.Visible);
            })
            );
            Trace.WriteLine(String.Format("升级完成"));

            // The success prompt stays up for 3 seconds before the buttons come back and the
            // prompt is hidden.
            Thread.Sleep(3000);

            this.Dispatcher.BeginInvoke((Action)(() =>
           {
               moreButtonsEnable(true);
               UpdatePrompt("升级中...", Visibility.Hidden);
           })
            );
        }

        /// <summary>
        /// Same reporting as DeviceJLUpdateError, but the message comes from JLApi rather than
        /// JLAW3Api, even on the AW3 path.
        /// </summary>
        private String DeviceJLAW3UpdateError(int code)
        {
            String status = JLApi.GetErrorMessage(code);
            this.Dispatcher.BeginInvoke((Action)(() =>
            {
                UpdatePrompt(status, Visibility.Visible);
                MessageBox.Show(status, "错误", MessageBoxButton.OK, MessageBoxImage.Error);
                UpdatePrompt(status, Visibility.Hidden);
                moreButtonsEnable(true);
            })
            );
            return status;
        }

        private void DeviceJLAW3UpdateErrorString(String status)
        {
            this.Dispatcher.BeginInvoke((Action)(() =>
            {
                UpdatePrompt(status, Visibility.Visible);
                MessageBox.Show(status, "错误", MessageBoxButton.OK, MessageBoxImage.Error);
                UpdatePrompt(status, Visibility.Hidden);
                moreButtonsEnable(true);
            })
            );
        }

        /// <summary>
        /// AW3 upgrade routine. It follows DeviceJLUpdateThread step for step, but calls JLAW3Api
        /// and uses different timeouts: a longer PID/VID wait and a shorter disk wait.
        /// </summary>
        private void DeviceJLAW3UpdateThread(Object param)
        {
            if (!(param is UpdateArg))
            {
                this.Dispatcher.BeginInvoke((Action)(() =>
                {
                    moreButtonsEnable(true);
                    UpdatePrompt("升级中...", Visibility.Hidden);
                })
                );
                Trace.WriteLine("参数错误");
                return;
            }
            UpdateArg arg = (UpdateArg)param;

            Byte[] sysFileData;
            using (FileStream sysFileStream = new FileStream(arg.Filename, FileMode.Open, FileAccess.Read))
            {
                using (BinaryReader sysFileReader = new BinaryReader(sysFileStream))
                {
                    sysFileData = sysFileReader.ReadBytes((int)sysFileStream.Length);
                }
            }
            Int32 result;
            result = JLAW3Api.JL_loadUfwData(sysFileData, (UInt32)sysFileData.Length);
            if (result != 0)
            {
                String status = DeviceJLAW3UpdateError(result);
                Trace.WriteLine(String.Format("升级失败: {0}", status));
                return;
            }


            UInt16 sysFileCrc16 = 0;
            UInt32 sysFileLength = 0;
            result = JLAW3Api.JL_getUfwDataCrc(ref sysFileCrc16, ref sysFileLength);
            if (result != 0)
            {
                String status = DeviceJLAW3UpdateError(result);
                Trace.WriteLine(String.Format("升级失败: {0}", status));
                return;
            }

            StringBuilder sysFilePid = new StringBuilder(64);
            StringBuilder sysFileVid = new StringBuilder(64);
            result = JLAW3Api.JL_getUfwPidVid(sysFilePid, 64, sysFileVid, 4);
            if (result != 0)
            {
                String status = DeviceJLAW3UpdateError(result);
                Trace.WriteLine(String.Format("升级失败: {0}", status));
                return;
            }
            String sysFilePidString = sysFilePid.ToString().Trim();
            String sysFileVidString = sysFileVid.ToString().Substring(0, 4);
            Trace.WriteLine(String.Format("升级文件PID: {0}, VID: {1}", sysFilePidString, sysFileVidString));

            String diskName = arg.Drive;
            if (diskName.Length == 0)
            {
                DeviceHid.GetJlPid(arg.Dongle ? HidDeviceType.Dongle : HidDeviceType.Remote);
                Thread.Sleep(100);
                DeviceHid.GetJlVid(arg.Dongle ? HidDeviceType.Dongle : HidDeviceType.Remote);
                // 50 polls at 200 ms give the AW3 device about 10 seconds to report a matching
                // PID/VID, against about 3 seconds on the default path.
                int retry = 50;
                bool pidvidMatch = false;
                while (retry-- > 0)
                {
                    Thread.Sleep(200);
                    if (DeviceHid.ReadJlPid(arg.Dongle ? HidDeviceType.Dongle : HidDeviceType.Remote) == sysFilePidString)
                    {
                        if (DeviceHid.ReadJlVid(arg.Dongle ? HidDeviceType.Dongle : HidDeviceType.Remote) == sysFileVidString)
                        {
                            pidvidMatch = true;
                            break;
                        }
                    }
                }
                if (!pidvidMatch)
                {
                    String status = "固件和设备不匹配，请检查升级文件是否选择正确!";
                    DeviceJLAW3UpdateErrorString(status);
                    Trace.WriteLine(String.Format("升级失败: {0}", status));
                    return;
                }

                List<String> removableDisks = new List<string>();
                DriveInfo[] drives = DriveInfo.GetDrives();
                foreach (DriveInfo drive in drives)
                {
                    if (drive.DriveType == DriveType.Removable)
                    {
                        removableDisks.Add(drive.Name);
                    }
                }


                DeviceHid.SetUpdateMode(arg.Dongle ? HidDeviceType.Dongle : HidDeviceType.Remote);
                // 10 one-second checks, about 10 seconds, for the update drive to appear, against
                // 15 on the default path.
                retry = 10;
                bool diskChanged = false;
                while (retry-- > 0)
                {
                    Thread.Sleep(1000);

                    List<String> removableDisksNow = new List<string>();
                    DriveInfo[] drivesNow = DriveInfo.GetDrives();
                    foreach (DriveInfo drive in drivesNow)
                    {
                        if (drive.DriveType == DriveType.Removable)
                        {
                            removableDisksNow.Add(drive.Name);
                        }
                    }
                    if (removableDisks.Count != removableDisksNow.Count)
                    {
                        foreach (String name1 in removableDisksNow)
                        {
                            bool isNew = true;
                            foreach (String name in removableDisks)
                            {
                                if (name1 == name)
                                {
                                    isNew = false;
                                }
                            }
                            if (!isNew) continue;
                            Trace.WriteLine(String.Format("发现磁盘: {0}", name1));
                            diskName = name1;
                            break;
                        }
                        diskChanged = true;
                        break;
                    }
                }
                if (!diskChanged)
                {
                    String status = "等待设备进入升级模式超时!";
                    DeviceJLAW3UpdateErrorString(status);
                    Trace.WriteLine(String.Format("升级失败: {0}", status));
                    return;
                }
            }
            if (diskName.Length == 0)
            {
                String status = "等待设备进入升级模式，未找到设备!";
                DeviceJLAW3UpdateErrorString(status);
                Trace.WriteLine(String.Format("升级失败: {0}", status));
                return;
            }
            Thread.Sleep(1000);
            StringBuilder jlPid = new StringBuilder(64);
            StringBuilder jlVid = new StringBuilder(64);
            Byte driveNumber = (Byte)diskName[0];
            result = JLAW3Api.JL_queryDevicePidVid(driveNumber, jlPid, 64, jlVid, 4);
            if (result != 0)
            {
                String status = DeviceJLAW3UpdateError(result);
                Trace.WriteLine(String.Format("升级失败: {0}", status));
                return;
            }
            String jlPidString = jlPid.ToString().Trim();
            String jlVidString = jlVid.ToString().Substring(0, 4);
            Trace.WriteLine(String.Format("升级设备PID: {0}, VID: {1}", jlPidString, jlVidString));
            if (sysFilePidString != jlPidString || sysFileVidString != jlVidString)
            {
                String status = "固件和设备不匹配，请检查升级文件是否选择正确!";
                DeviceJLAW3UpdateErrorString(status);
                Trace.WriteLine(String.Format("升级失败: {0}", status));
                return;
            }
            JLAW3Api.JL_upgradeProcessCallback jlCall = (percent) =>
            {
                this.Dispatcher.BeginInvoke((Action)(() =>
                {
                    UpdatePrompt(String.Format("升级更新中({0}%)...", percent), Visibility.Visible);
                })
                );
            };
            result = JLAW3Api.JL_upgradeDevice(driveNumber, false, true, jlCall);
            if (result != 0)
            {
                String status = DeviceJLAW3UpdateError(result);
                Trace.WriteLine(String.Format("升级失败: {0}", status));
                return;
            }
            this.Dispatcher.BeginInvoke((Action)(() =>
            {
                UpdatePrompt("升级完成!", Visibility.Visible);
            })
            );
            Trace.WriteLine(String.Format("升级完成"));

            Thread.Sleep(3000);

            this.Dispatcher.BeginInvoke((Action)(() =>
            {
                moreButtonsEnable(true);
                UpdatePrompt("升级中...", Visibility.Hidden);
            })
            );
        }

        /// <summary>
        /// HID-based upgrade without the native drive API: erase, chunked writes and verify. Each
        /// step waits on updateStatus.Code, which this loop only reads, so the result codes must be
        /// set outside this method while it polls.
        /// </summary>
        private void DeviceUpdateThread(Object param)
        {
            if (!(param is UpdateArg))
            {
                this.Dispatcher.BeginInvoke((Action)(() =>
               {
                   moreButtonsEnable(true);
                   UpdatePrompt("升级中...", Visibility.Hidden);
               })
                    );
                Trace.WriteLine("参数错误");
                return;
            }
            UpdateArg arg = (UpdateArg)param;

            Byte[] fileData;
            using (FileStream fileStream = new FileStream(arg.Filename, FileMode.Open, FileAccess.Read))
            {
                using (BinaryReader fileReader = new BinaryReader(fileStream))
                {
                    fileData = fileReader.ReadBytes((int)fileStream.Length);
                }
            }
            // Index 0 selects the dongle and 1 the remote; the same index is passed to every
            // Erase, Write and Verify call.
            Byte driveIndex = arg.Dongle ? (Byte)0 : (Byte)1;

            // Erases from offset 0 for the file's length; the profile and mac flags pass through
            // to the erase request.
            Update.Erase(driveIndex, 0, (UInt32)fileData.Length, arg.Profile, arg.Mac);
            // The erase wait ends on Ready or Exit. Otherwise it times out once retry passes 100,
            // after about 101 sleeps of 100 ms, roughly 10 seconds.
            int retry = 0;
            while (true)
            {
                if (updateStatus.Code == (byte)UpdateStatus.enumCode.UpdateStatusCodeReady)
                {
                    Trace.WriteLine("升级擦除成功");
                    break;
                }
                else if (updateStatus.Code == (byte)UpdateStatus.enumCode.UpdateStatusCodeExit)
                {
                    DeviceUpdateError(updateStatus);
                    Trace.WriteLine(String.Format("升级失败: {0}", updateStatus.GetString()));
                    return;
                }
                else
                {
                    if (retry > 100)
                    {
                        UpdateStatus statusTimeout = new UpdateStatus((byte)UpdateStatus.enumCode.UpdateStatusCodeTimeout);
                        DeviceUpdateError(statusTimeout);
                        Trace.WriteLine(String.Format("升级失败: {0}", statusTimeout.GetString()));
                        return;
                    }
                    ++retry;
                }
                Thread.Sleep(100);
            }
            UInt32 offset = 0;
            UInt32 transfer = 0;
            UInt32 percent = 0;
            do
            {
                transfer = (UInt32)fileData.Length - offset;
                // Chunks are at most 56 bytes. A shorter last chunk is rounded up to a multiple of
                // 4, for example (21 + 3) & ~3 = 24, and padded with zeros past the data.
                transfer = transfer > 56 ? 56 : transfer;
                if (transfer < 56)
                {
                    transfer += 3;
                    transfer &= 0xFFFFFFFC;
                }
                Byte[] transferData = new Byte[transfer];
                // Copies at most the bytes left in the file, so in a rounded-up last chunk the
                // extra bytes stay zero from the new array.
                Array.Copy(fileData, offset, transferData, 0, Math.Min(transfer, (UInt32)fileData.Length - offset));
                // Set to UpdateData before each write, so the wait below can tell a reply for this
                // chunk (Done or an error code) from no reply yet.
                updateStatus.Code = (byte)UpdateStatus.enumCode.UpdateStatusCodeUpdateData;
                if (!Update.Write(driveIndex, offset, transferData))
                {
                    UpdateStatus statusTimeout = new UpdateStatus((byte)UpdateStatus.enumCode.UpdateStatusCodeDataCommError);
                    DeviceUpdateError(statusTimeout);
                    Trace.WriteLine(String.Format("升级失败: {0}", statusTimeout.GetString()));
                    return;
                }
                // Moves the offset by the padded size. For a 1001-byte file, 17 full chunks reach
                // 952, and the last 49 bytes round to 52, taking the offset to 1004, which ends
                // the do-while.
                offset += transfer;
                // Clamps the offset to the file length so padding cannot push it past 100%:
                // Min(1004, 1001) * 100 / 1001 = 100. The file is larger than 16 KiB, so the
                // product fits in 32 bits.
                percent = (Math.Min(offset, (UInt32)fileData.Length) * 100) / (UInt32)fileData.Length;
                this.Dispatcher.BeginInvoke((Action)(() =>
                {
                    UpdatePrompt(String.Format("升级更新中({0}%)...", percent), Visibility.Visible);
                })
                );
                // Each chunk waits up to about 500 sleeps of 10 ms, around 5 seconds, for Done.
                // Any code other than UpdateData or Done is taken as an error from the device.
                retry = 0;
                while (true)
                {
                    if (updateStatus.Code == (byte)UpdateStatus.enumCode.UpdateStatusCodeDone)
                    {
                        break;
                    }
                    else if (updateStatus.Code != (byte)UpdateStatus.enumCode.UpdateStatusCodeUpdateData)
                    {
                        DeviceUpdateError(updateStatus);
                        Trace.WriteLine(String.Format("升级失败: {0}", updateStatus.GetString()));
                        return;
                    }
                    else
                    {
                        if (retry > 500)
                        {
                            UpdateStatus statusTimeout = new UpdateStatus((byte)UpdateStatus.enumCode.UpdateStatusCodeTimeout);
                            DeviceUpdateError(statusTimeout);
                            Trace.WriteLine(String.Format("升级失败: {0}", statusTimeout.GetString()));
                            return;
                        }
                        ++retry;
                    }
                    Thread.Sleep(10);
                }
            }
            while (offset < (UInt32)fileData.Length);
            // The last chunk left the status at Done, so it is reset to Init for the wait below.
            updateStatus.Code = (byte)UpdateStatus.enumCode.UpdateStatusCodeInit;
            // Verify only sends the request; its result arrives as a status code, which the loop
            // below waits for.
            if (!Update.Verify(driveIndex))
            {
                UpdateStatus statusComm = new UpdateStatus((byte)UpdateStatus.enumCode.UpdateStatusCodeDataCommError);
                DeviceUpdateError(statusComm);
                Trace.WriteLine(String.Format("升级失败: {0}", statusComm.GetString()));
                return;
            }
            // Waits for the code to leave Init. The limit of 1000 polls at 100 ms allows about 100
            // seconds for verification.
            retry = 0;
            while (true)
            {
                if (updateStatus.Code != (byte)UpdateStatus.enumCode.UpdateStatusCodeInit)
                {
                    break;
                }
                else
                {
                    if (retry > 1000)
                    {
                        UpdateStatus statusTimeout = new UpdateStatus((byte)UpdateStatus.enumCode.UpdateStatusCodeTimeout);
                        DeviceUpdateError(statusTimeout);
                        Trace.WriteLine(String.Format("升级失败: {0}", statusTimeout.GetString()));
                        return;
                    }
                    ++retry;
                }
                Thread.Sleep(100);
            }
            // Codes from 250 up report a failed verification.
            if (updateStatus.Code >= UpdateStatus.UPDATE_STATUS_WAIT_TIMEOUT)
            {
                DeviceUpdateError(updateStatus);
                Trace.WriteLine(String.Format("升级失败: {0}", updateStatus.GetString()));
                return;
            }
            this.Dispatcher.BeginInvoke((Action)(() =>
           {
               UpdatePrompt("升级完成!", Visibility.Visible);
           })
                );
            Trace.WriteLine(String.Format("升级完成"));

            Thread.Sleep(3000);

            this.Dispatcher.BeginInvoke((Action)(() =>
           {
               moreButtonsEnable(true);
               UpdatePrompt("升级中...", Visibility.Hidden);
           })
            );
        }

        /// <summary>
        /// Starts an upgrade for the remote with profile and mac updates turned on. The given drive
        /// and chip skip the HID discovery steps when they are non-empty, but the user is still
        /// asked to pick the file.
        /// </summary>
        internal void UpdateDirect(String driveName, String chipName)
        {
            bool profileUpdate = true;
            bool macUpdate = true;
            JLUpdateClick(false, profileUpdate, macUpdate, driveName, chipName);
        }
    }
}
