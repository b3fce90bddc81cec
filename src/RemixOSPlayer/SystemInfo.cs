/*
 * Gathers hardware and OS details as short strings, mostly through WMI queries, for analytics
 * parameters. Each WMI reader joins one entry per returned object with " | ", logs any
 * ManagementException and carries on, and returns an empty string when nothing is found.
 * getVtBiosStatus decides from the first processor object WMI returns.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Win32;
using System.Management;
using Microsoft.VisualBasic.Devices;

namespace RemixOSPlayer
{
    class SystemInfo
    {
        /// <summary>
        /// Result of getVtBiosStatus; Unknown means reading the processor through WMI threw a
        /// ManagementException.
        /// </summary>
        public enum VtBiosStatus
        {
            Enabled,
            Disabled,
            NotIntel,
            Unknown
        }

        public static string GetRAM()
        {
            ComputerInfo computerInfo = new ComputerInfo();
            // 4.0 G
            UInt64 total = computerInfo.TotalPhysicalMemory;
            // Integer division first turns bytes into whole MiB, then the value is rounded to the
            // nearest half GiB. Example: 4,000,000,000 bytes gives 3814 MiB, and 3814 * 2.0 / 1024
            // = 7.45, which rounds to 7 and halves to "3.5G".
            return String.Format("{0}G", Math.Round(total / 1024 / 1024 * 2.0 / 1024) / 2.0);
        }

        public static string GetCPU()
        {
            ManagementObjectSearcher mySearcher = new ManagementObjectSearcher("select * from Win32_Processor");
            List<string> info = new List<string>();
            foreach (ManagementObject mo in mySearcher.Get())
            {
                try
                {
                    if (mo["Caption"] != null)
                    {
                        // Adds one entry per processor object, a name followed by a core count
                        // such as "4 Cores", so multi-socket machines yield several joined
                        // entries.
                        info.Add(mo["Name"].ToString() + " " + mo["NumberOfCores"].ToString() + " Cores");
                    }
                }
                catch (ManagementException e)
                {
                    Logger.Error(e.ToString());
                }
            }
            return String.Join(" | ", info.ToArray());
        }

        public static string GetOS()
        {
            ManagementObjectSearcher mySearcher = new ManagementObjectSearcher("select * from Win32_OperatingSystem");

            List<string> info = new List<string>();
            foreach (ManagementObject mo in mySearcher.Get())
            {
                // str is added even when the read fails partway, so an OS entry may be empty or
                // hold only the caption.
                string str = "";
                try
                {
                    if (mo["Caption"] != null)
                    {
                        // ex: Microsoft Windows 7 Ultimate
                        str += mo["Caption"].ToString() + " ";
                    }
                    if (mo["OSArchitecture"] != null)
                    {
                        // ex: 64-bit
                        str += mo["OSArchitecture"].ToString();
                    }
                }
                catch (ManagementException e)
                {
                    Logger.Error(e.ToString());
                }
                info.Add(str);
            }
            return String.Join(" | ", info.ToArray());
        }
        public static string GetGPU()
        {
            ManagementObjectSearcher mySearcher = new ManagementObjectSearcher("select * from Win32_VideoController");
            List<string> info = new List<string>();
            foreach (ManagementObject mo in mySearcher.Get())
            {
                try
                {
                    if (mo["Name"] != null)
                    {
                        info.Add(mo["Name"].ToString());
                    }
                }
                catch (ManagementException e)
                {
                    Logger.Error(e.ToString());
                }
            }
            return String.Join(" | ", info.ToArray());
        }

        public static string GetDotNetVersion()
        {
            // This is the version of the running common language runtime.
            return Environment.Version.ToString();
        }

        public static VtBiosStatus getVtBiosStatus()
        {
            ManagementObjectSearcher mySearcher = new ManagementObjectSearcher("select * from Win32_Processor");
            foreach (ManagementObject mo in mySearcher.Get())
            {
                try
                {
                    // ToLower makes the manufacturer match case-insensitive; any other
                    // manufacturer on the first processor returns NotIntel.
                    if (mo["Manufacturer"] != null && mo["Manufacturer"].ToString().ToLower().Contains("intel"))
                    {
                        // The WMI boolean converts to "True" or "False", so a missing value and a
                        // false value both give Disabled.
                        if (mo["VirtualizationFirmwareEnabled"] != null && mo["VirtualizationFirmwareEnabled"].ToString().Contains("True"))
                            return VtBiosStatus.Enabled;
                        else
                            return VtBiosStatus.Disabled;
                    }
                    else
                    {
                        return VtBiosStatus.NotIntel;
                    }
                }
                catch (ManagementException e)
                {
                    Logger.Debug(e.ToString());
                    return VtBiosStatus.Unknown;
                }
            }
            // Reached only when WMI returns no processor objects.
            return VtBiosStatus.Disabled;
        }
    }
}
