// Stand-in for the recorder's MSLib: its settings file reader and the list of drives on SCSI
// disks. Only the members this manager uses.
using System.Collections.Generic;
using System.IO;
using System.Management;

namespace MSLib.MSInfo
{
    /// <summary>
    /// Reads MSInfo.ini in the working directory, a plain ini file of [section] and key=value
    /// lines.
    /// </summary>
    public static class MSInfoManager
    {
        private const string INI_FILE_NAME = "MSInfo.ini";

        public const string CommonSession = "Common";

        /// <summary>
        /// Returns the trimmed value, or "" where the file, the section or the key is absent.
        /// </summary>
        public static string IniReadValue(string section, string key)
        {
            if (!File.Exists(INI_FILE_NAME))
                return "";

            string currentSection = "";

            foreach (string rawLine in File.ReadAllLines(INI_FILE_NAME))
            {
                string line = rawLine.Trim();

                if (line.StartsWith("[") && line.EndsWith("]"))
                {
                    currentSection = line.Substring(1, line.Length - 2).Trim();
                    continue;
                }

                int equal = line.IndexOf('=');
                if (equal > 0 && currentSection == section && line.Substring(0, equal).Trim() == key)
                    return line.Substring(equal + 1).Trim();
            }

            return "";
        }
    }
}

namespace MSLib.Units
{
    public static class NVRUtil
    {
        /// <summary>
        /// Names ("D:") of the logical disks on SCSI disk drives, found through WMI from each drive
        /// to its partitions and from each partition to its logical disks.
        /// </summary>
        public static List<string> GetCurrentSCSIDrive()
        {
            List<string> lstDrive = new List<string>();
            ManagementObjectSearcher searcher = new ManagementObjectSearcher("SELECT * FROM Win32_DiskDrive WHERE InterfaceType = 'SCSI'");

            foreach (ManagementObject diskDrive in searcher.Get())
            {
                foreach (ManagementObject partition in diskDrive.GetRelated("Win32_DiskPartition"))
                {
                    foreach (ManagementObject logicalDisk in partition.GetRelated("Win32_LogicalDisk"))
                    {
                        lstDrive.Add((string)logicalDisk["Name"]);
                    }
                }
            }

            return lstDrive;
        }
    }
}
