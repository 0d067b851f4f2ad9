using System;
using System.Linq;
using System.Linq.Expressions;
using System.Diagnostics;
using FieldUtilities;
using System.Threading;
using System.Management;

namespace ResetToDHCP
{
    class Program
    {
        #region Private Functions
        /// <summary>
        /// Any exception is printed and swallowed, so the tool always exits normally.
        /// </summary>
        static void Main( string[] args )
        {
            try
            {
                if ( !Utils.IsLinux ) ResetToDHCPWindows();
                else ResetToDHCPLinux();
            }
            catch ( Exception ex )
            {
                Console.WriteLine("Exception: {0}", ex);
            }
        }

        private static void ResetToDHCPLinux()
        {
            using ( Process p = new Process() )
            {
                p.StartInfo = new ProcessStartInfo("/usr/bin/mono", "/usr/lib/contoso/Contoso.RemoteConfigService.exe -RESET_TO_DHCP");
                p.Start();
                // The reboot below still proceeds if the config service takes longer than 5
                // minutes.
                p.WaitForExit( 300000 ); // 5 min timeout
            }

            // Allows 2 seconds after the config service call before rebooting.
            Thread.Sleep(2000);
            
            // Reboot and let RemoteConfigService take control of the new network adapter on restart.
            using ( Process p = new Process() )
            {
                p.StartInfo = new ProcessStartInfo("reboot");
                p.Start();
                p.WaitForExit(120000); // 2 min timeout
            }
        }

        private static void ResetToDHCPWindows()
        {
            uint uiConnectStatus;
            // Type 0 is the wired adapter type. If no matching adapter is found, nicId is null,
            // the reset is skipped and the machine still reboots.
            string nicId = GetNicId(0/*WIRED*/, out uiConnectStatus);
            Console.WriteLine("NIC Device Id: {0}", nicId);
            // The result is not used. The reboot below always happens.
            bool bNicEnabled = ResetNicToDHCP(nicId);
            Console.WriteLine("REBOOT in 5 seconds");
            Thread.Sleep(5000);
            Reboot();
        }


        /// <summary>
        /// Calls the windows shutdown method, rebooting the system
        /// </summary>
        static void Reboot()
        {
            ManagementBaseObject outParams = null;

            ManagementClass operatingSystemClass = new ManagementClass("Win32_OperatingSystem");
            operatingSystemClass.Get();
            // Privileges must be enabled for Win32Shutdown to be allowed to reboot.
            operatingSystemClass.Scope.Options.EnablePrivileges = true;

            ManagementBaseObject inParams = operatingSystemClass.GetMethodParameters("Win32Shutdown");

            // The bit values for Flags can be found here:
            //   https://msdn.microsoft.com/en-us/library/aa394826(v=vs.85).aspx
            inParams["Flags"] = "6"; // "6" is forced reboot.
            inParams["Reserved"] = "0";
            // Usually there is one OS instance. Only the last outParams is kept.
            foreach (ManagementObject manageObject in operatingSystemClass.GetInstances())
            {
                outParams = manageObject.InvokeMethod("Win32Shutdown", inParams, null);
            }
        }

        /// <summary>
        /// Resets the given NIC
        /// </summary>
        /// <param name="deviceId"></param>
        /// <returns>true if the NIC was reset</returns>
        static bool ResetNicToDHCP(string deviceId)
        {
            bool bNicEnabled = false;
            if (deviceId != null)
            {
                using (ManagementClass mc = new ManagementClass("Win32_NetworkAdapterConfiguration") )
                using (ManagementObjectCollection moc = mc.GetInstances())
                {
                    foreach (ManagementObject mo in moc)
                    {
                        string description = (string)mo.GetPropertyValue("Description");
                        if (description == null) description = string.Empty;
                        string caption = (string)mo.GetPropertyValue("Caption");
                        if ( caption == null ) caption = string.Empty;
                        // Matching uses a substring of Description or Caption, so every
                        // configuration containing the adapter description is reset, including
                        // more than one.
                        if (!description.Contains(deviceId) && !caption.Contains(deviceId)) continue;

                        bool isValid = true;

                        if (isValid)
                        {
                            // EnableDHCP with no arguments switches the IP address to DHCP.
                            UInt32 result = Convert.ToUInt32(mo.InvokeMethod("EnableDHCP", null));
                            // OR-accumulates across both calls and all matched adapters, so one
                            // "reboot needed" or error makes the result true.
                            bNicEnabled |= CheckResult(result, "updating DHCP address");

                            // Passing no server list clears the static DNS servers, so name
                            // servers come from DHCP.
                            result = Convert.ToUInt32(mo.InvokeMethod("SetDNSServerSearchOrder", null));
                            bNicEnabled |= CheckResult(result, "updating DHCP dns setting");
                        }
                    }
                }
            }

            return bNicEnabled;
        }

        /// <summary>
        /// Checks to determines if an operation succeded or failed
        /// </summary>
        static bool CheckResult(UInt32 result, string action)
        {
            bool bNeedsReboot = false;
            // Returns true for "reboot required" and for any error code. It returns false only for
            // 0.
            switch (result)
            {
                case 0: // success, no reboot required
                    break;
                case 1: // success, reboot required
                    bNeedsReboot = true;
                    break;
                default:
                    Console.WriteLine("Error {0} while {1}.", result, action);
                    bNeedsReboot = true;
                    break;
            }

            return bNeedsReboot;
        }

        /// <summary>
        /// This function will return the device ID of a card if it has one of the desired connection status.  It
        /// will also return the uiConnectStatus if such a device exists.
        /// </summary>
        /// <param name="desiredTypeId">Type identifier of the networking card to find, such as NIC or WiFi</param>
        /// <param name="uiConnectStatus">The connection status of the returned device</param>
        /// <returns>The unique device ID of the network adapter</returns>
        protected static string GetNicId(int desiredTypeId, out UInt32 uiConnectStatus)
        {
            uiConnectStatus = 0;
            
            using (ManagementClass mc = new ManagementClass("Win32_NetworkAdapter"))
            using (ManagementObjectCollection moc = mc.GetInstances())
            {
                foreach (ManagementObject mo in moc)
                {
                    string manufacturer = (string)mo.GetPropertyValue("Manufacturer");
                    bool isPhysicalAdapter;
                    try
                    {
                        // Reading this property or casting it to bool can throw. The catch falls
                        // back to a heuristic.
                        isPhysicalAdapter = (bool)mo.GetPropertyValue("PhysicalAdapter");
                    }
                    catch
                    {
                        string macAddress;
                        //This case indicates that this is a (likely software created) virtual network 
                        //card. Use of the old (6.x) MAC query rather than null to indicate "no Adapter index". 
                        //Physical adapter with no address are likely to always disable.
                        //See MCS-502 for more information
                        macAddress = (string)mo.GetPropertyValue("MACAddress");
                        // The fallback treats an adapter as physical when its manufacturer is not
                        // "Microsoft" and it has a MAC address. Adapters with a null MAC are
                        // skipped.
                        isPhysicalAdapter = (manufacturer != "Microsoft") && !string.IsNullOrEmpty(macAddress);
                    }

                    bool isValid;
                    if (!isPhysicalAdapter)
                    {
                        continue;
                    }
                    try
                    {
                        UInt32 cfgStatus = Convert.ToUInt32(mo.GetPropertyValue("ConfigManagerErrorCode"));
                        // A ConfigManagerErrorCode of 0 means the device is working. Any other
                        // code, or an unreadable value, skips the adapter.
                        isValid = (cfgStatus == 0);
                    }
                    catch
                    {
                        isValid = false;
                    }
                    if (!isValid)
                    {
                        continue;
                    }

                    try
                    {
                        uiConnectStatus = Convert.ToUInt32(mo.GetPropertyValue("NetConnectionStatus"));
                        // A disabled or unplugged wired port still qualifies, so it can be reset
                        // before the reboot. Other states are logged and skipped.
                        isValid = ((uiConnectStatus == 2 /*CONNECTED*/) ||
                            (uiConnectStatus == 7 /*MEDIA_DISCONNECTED*/) ||
                            (uiConnectStatus == 11 /*HARDWARE_DISABLED*/));
                        if (!isValid)
                        {
                            Console.WriteLine(
                                "NIC {1} has Connection status {0}",
                                uiConnectStatus, mo.GetPropertyValue("Description"));
                        }
                    }
                    catch
                    {
                        uiConnectStatus = 0;
                        isValid = false;
                    }
                    if ( !isValid )
                    {
                        continue;
                    }

                    UInt16 type = Convert.ToUInt16(mo.GetPropertyValue("AdapterTypeID"));
                    string description = (string)mo.GetPropertyValue("Description");
                    // Adapters reporting type 0 (Ethernet) are reclassified by description.
                    // FireWire becomes 13 and wireless becomes 9, so they are not picked as the
                    // wired adapter.
                    if (type == 0 && description.ToLowerInvariant().Contains("1394"))
                    {
                        type = (ushort)13;//FirewireSBP2 adapter type
                    }
                    if (type == 0 && description.ToLowerInvariant().Contains("wireless"))
                    {
                        type = 9;
                    }
                    if ( type == desiredTypeId )
                    {
                        // The description is returned rather than DeviceID, because ResetNicToDHCP
                        // matches against Description and Caption text. The first qualifying
                        // adapter wins.
                        return description;
                    }
                }
            }

            // A null result means no adapter qualified.
            return null;
        }

        #endregion
    }

}
