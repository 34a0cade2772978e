/*
 * Reads the Windows product name and build number from the registry and decides whether the build
 * is new enough for Bluetooth Low Energy, meaning build 17134 or later. Registry and parse
 * failures are written to the console and end in fallback results instead of exceptions.
 */
using System;
using Microsoft.Win32;

namespace RenlaVia.Model
{
    internal static class OsVersion
    {
        const int BLE_SUPPORT_VERSION = 17134;   // 1803(WIN10 代号：REDSTONE4)

        internal static string GetVersion(out bool isSupportBLE)
        {
            isSupportBLE = false;
            // win10:  productName  "Windows 10 Pro"
            // win7 :  productName  "Windows 7 Professional"
            try
            {
                string subkey = @"SOFTWARE\Microsoft\Windows NT\CurrentVersion";
                using (RegistryKey key = Registry.LocalMachine.OpenSubKey(subkey))
                {
                    if (key != null)
                    {
                        // isSupportBLE is set before ProductName is read, so a failure reading
                        // ProductName returns Unknow with the flag already decided.
                        string currentBuild = key.GetValue("CurrentBuild").ToString();
                        // For example, CurrentBuild 19045 passes and 7601 does not.
                        isSupportBLE = (Int32.Parse(currentBuild) >= BLE_SUPPORT_VERSION) ? true : false;
                        return key.GetValue("ProductName").ToString();
                    }
                    else
                    {
                        Console.WriteLine("Key not found.");
                    }
                }
            }
            catch (Exception e)
            {
                Console.WriteLine("An error occurred: " + e.Message);
            }

            // Reached when the key is missing or any read or parse throws.
            return "Unknow";
        }

        internal static string GetServicePack()
        {
            // win10:  servicepack  ""
            // win7:   servicepack  "Service Pack 1"
            try
            {
                return System.Environment.OSVersion.ServicePack;
            }
            catch
            {
                // Any exception falls back to an empty string, the same value a system with no
                // service pack reports.
                return "";
            }
        }

        internal static bool IsSupportBLE()
        {
            // Runs GetVersion's build test without reading ProductName and stays false on any
            // failure.
            bool isSupportBLE = false;
            // win10:  productName  "Windows 10 Pro"
            // win7 :  productName  "Windows 7 Professional"
            try
            {
                string subkey = @"SOFTWARE\Microsoft\Windows NT\CurrentVersion";
                using (RegistryKey key = Registry.LocalMachine.OpenSubKey(subkey))
                {
                    if (key != null)
                    {
                        string currentBuild = key.GetValue("CurrentBuild").ToString();
                        isSupportBLE = (Int32.Parse(currentBuild) >= BLE_SUPPORT_VERSION) ? true : false;
                    }
                    else
                    {
                        Console.WriteLine("Key not found.");
                    }
                }
            }
            catch (Exception e)
            {
                Console.WriteLine("An error occurred: " + e.Message);
            }

            return isSupportBLE;
        }
    }
}
