/*
 * Reads RAID drive-group state by parsing the text output of an external command-line tool and
 * returns it as RaidDriveGroupInfo objects. GetCurrentRaidDriveGroupInfo runs three passes in
 * order over one list. CreateRaidDriveGroup builds groups holding volume target IDs and physical
 * slot numbers from the -CfgDsply output. UpdateStatusRaidDriveGroup then sets states and the bus
 * number from the -ShowSummary output by matching those IDs and slots, and
 * UpdateDiskSpaceRaidDriveGroup fills sizes by matching port and target ID against the list given
 * to SetDiskVolumeInfo. Each output is taken from a log file in the working directory when that
 * file exists, otherwise from running the tool.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CommonLib;
using CommonLib.Control;
using System.IO;
using System.Diagnostics;

namespace DllHealthChkMan.Contents.RaidInfo
{
    public sealed class IntelStorageRaidInfo : RaidVendorInfo
    {
        /// <summary>
        /// Volume list set by SetDiskVolumeInfo; UpdateDiskSpaceRaidDriveGroup looks up each
        /// volume's drive name in it by SCSI port and target ID, so it must be set before
        /// GetCurrentRaidDriveGroupInfo finds any volume.
        /// </summary>
        private List<DiskVolumeInfo> lstDiskVolumeInfo;

        /// <summary>
        /// Tool executable picked by operating-system bitness; only a file name is given, with no
        /// directory.
        /// </summary>
        private string cliToolPath
        {
            get
            {
                if (Environment.Is64BitOperatingSystem)
                {
                    return "MegaCli64.exe";
                }
                else
                {
                    return "MegaCli.exe";
                }
            }
        }

        /// <summary>
        /// Keeps the caller's list reference, so later changes the caller makes to that list are
        /// seen by the next space update.
        /// </summary>
        public void SetDiskVolumeInfo(List<DiskVolumeInfo> InfoList)
        {
            lstDiskVolumeInfo = InfoList;
        }

        /// <summary>
        /// Builds a fixed one-group sample without running the tool: one volume whose used ratio 40
        /// matches 200 of 500 units, and four physical disks in different states.
        /// </summary>
        public List<RaidDriveGroupInfo> GetCurrentRaidDriveGroupInfoTest()
        {
            List<RaidDriveGroupInfo> lst = new List<RaidDriveGroupInfo>();
            RaidDriveGroupInfo raidInfo1 = new RaidDriveGroupInfo();

            raidInfo1.m_nDeviceVendor = RAID_CONTROLLER_VENDOR._INTEL;
            raidInfo1.m_nIndex = 10;
            VirtualDiskInfo virtualDisk = new VirtualDiskInfo();
            virtualDisk.m_strName = "D:";
            virtualDisk.m_nTargetID = 11;
            virtualDisk.m_nPort = 5;
            virtualDisk.m_nStatus = INTEL_RAID_VIRTUAL_STATUS._OPTIMAL;
            virtualDisk.m_nTotalSpace = 500000000000;
            virtualDisk.m_nUsedSpace = 200000000000;
            virtualDisk.m_nFreeSpace = 300000000000;
            virtualDisk.m_nUsedRatio = 40;
            raidInfo1.m_lstVirtualDisk.Add(virtualDisk);

            PhysicalDiskInfo physicalDisk1 = new PhysicalDiskInfo();
            physicalDisk1.m_nSlotNumber = 0;
            physicalDisk1.m_nStatus = INTEL_RAID_PHYSICAL_STATUS._OFFLINE;
            
            PhysicalDiskInfo physicalDisk2 = new PhysicalDiskInfo();
            physicalDisk2.m_nSlotNumber = 1;
            physicalDisk2.m_nStatus = INTEL_RAID_PHYSICAL_STATUS._REBUILD;
            PhysicalDiskInfo physicalDisk3 = new PhysicalDiskInfo();
            physicalDisk3.m_nSlotNumber = 1;
            physicalDisk3.m_nStatus = INTEL_RAID_PHYSICAL_STATUS._HOTSPARE;
            PhysicalDiskInfo physicalDisk4 = new PhysicalDiskInfo();
            physicalDisk4.m_nSlotNumber = 1;
            physicalDisk4.m_nStatus = INTEL_RAID_PHYSICAL_STATUS._UNCONFIG_BAD;
            raidInfo1.m_lstPhysicalDisk.Add(physicalDisk1);
            raidInfo1.m_lstPhysicalDisk.Add(physicalDisk2);
            raidInfo1.m_lstPhysicalDisk.Add(physicalDisk3);
            raidInfo1.m_lstPhysicalDisk.Add(physicalDisk4);

            lst.Add(raidInfo1);


            return lst;
        }

        /// <summary>
        /// Returns the trimmed text after the first colon, e.g. "State : Optimal" gives "Optimal";
        /// the split count of 2 keeps any later colons inside the value. No colon, or a null input
        /// whose exception is caught, gives "".
        /// </summary>
        private string GetParseStringValue(string inputStr)
        {
            try
            {
                string[] splitStr = inputStr.Split(new char[] { ':' }, 2);
                if (splitStr.Length >= 2 && splitStr[0] != null)
                {
                    return splitStr[1].Trim();
                }
                else
                {
                    return "";
                }
            }
            catch 
            {
                return "";
            }
        }

        /// <summary>
        /// Same split, but the part after the first colon is converted to int, e.g. "Slot Number:
        /// 3" gives 3; no colon, non-numeric text or null input gives 0.
        /// </summary>
        private int GetParseIntValue(string inputStr)
        {
            try
            {
                string[] splitStr = inputStr.Split(new char[] { ':' }, 2);
                if (splitStr.Length >= 2 && splitStr[0] != null)
                {
                    return Convert.ToInt32(splitStr[1]);
                }
                else
                {
                    return 0;
                }
            }
            catch
            {
                return 0;
            }
        }

        /// <summary>
        /// Splits on single spaces and converts the last token, e.g. "Slot 4" gives 4; a line with
        /// no space, a non-numeric last token or null input gives 0.
        /// </summary>
        private int GetParseSlotNumberValue(string inputStr)
        {
            try
            {
                string[] splitStr = inputStr.Split(new char[] {' '});
                if (splitStr.Length >= 2 && splitStr[0] != null)
                {
                    return Convert.ToInt32(splitStr.Last());
                }
                else
                {
                    return 0;
                }
            }
            catch
            {
                return 0;
            }
        }

        /// <summary>
        /// CLI 출력값을 Parsing하여 해당 RAID Array에 속한 HDD정보와 Volume정보를 속한 List형 객체를 생성합니다.
        /// </summary>
        /// <returns></returns>
        public List<RaidDriveGroupInfo> GetCurrentRaidDriveGroupInfo()
        {
            // The order of the passes matters: the status and space passes only update groups the
            // first pass created, so if it finds none the result is an empty list.
            List<RaidDriveGroupInfo> lstRaidDriveGroupInfo = new List<RaidDriveGroupInfo>();
            CreateRaidDriveGroup(ref lstRaidDriveGroupInfo);
            UpdateStatusRaidDriveGroup(ref lstRaidDriveGroupInfo);
            UpdateDiskSpaceRaidDriveGroup(ref lstRaidDriveGroupInfo);

            return lstRaidDriveGroupInfo;
        }

        private void CreateRaidDriveGroup(ref List<RaidDriveGroupInfo> lstRaidDriveGroupInfo)
        {
            List<string> lstOutput = new List<string>();
            // A tool or file failure leaves no groups, and the caller gets an empty list rather
            // than null.
            if (GetCLICfgDsplyOutputString(ref lstOutput) == RET_TYPE._ERROR)
            {
                return;
            }

            if (lstOutput == null || lstOutput.FindAll(x => x.Contains("Exit Code: 0x00")).Count == 0)
            {
                //출력값 중에 Success를 나타내는 "Exit Code: 0x00" 구문 있는지 확인합니다. 없으면 반환합니다.
                return;
            }


            // The line numbers of the group, volume and disk lines, so that equal lines of two
            // adapters or enclosures each keep their own place.
            List<int> lstDiskGroup = Enumerable.Range(0, lstOutput.Count).Where(x => lstOutput[x].Contains("DISK GROUP:")).ToList();
            List<int> lstLogicalLst = Enumerable.Range(0, lstOutput.Count).Where(x => lstOutput[x].Contains("Virtual Drive:")).ToList();
            List<int> lstPhysicalLst = Enumerable.Range(0, lstOutput.Count).Where(x => lstOutput[x].Contains("Slot Number:")).ToList();

            // j and k are not reset per group. Each group resumes where the previous one stopped,
            // which works because both line lists are in ascending order.
            int i, j = 0, k = 0;
            //i = Disk group i index.
            //j = 이미 체크한 논리적 Volume Index
            //k = 이미 체크한 물리적 Volume Index

            for (i = 0; i < lstDiskGroup.Count; i++)
            {
                RaidDriveGroupInfo raidInfo = new RaidDriveGroupInfo();
                int thisLine = lstDiskGroup[i];
                // For the last group the upper bound stays 65535, so every later matching line
                // below it belongs to that group.
                int nextLine = UInt16.MaxValue;

                //다음번쨰 디스크 그룹 시작 Line을 찾습니다. 찾지 못하면 Max값으로 설정합니다.
                if (i < lstDiskGroup.Count - 1)
                {
                    nextLine = lstDiskGroup[i + 1];
                }

                //현재 Diskgroup의 정보값을 확인합니다.
                raidInfo.m_nIndex = GetParseIntValue(lstOutput[thisLine]);

                raidInfo.m_nDeviceVendor = RAID_CONTROLLER_VENDOR._INTEL;

                // Trace: group lines [10, 40], volume lines [15, 45]. Group 0 takes 15, then 45 >
                // 40 breaks with j = 1. Group 1 then starts at 45 with bound 65535 and takes it.
                for (; j < lstLogicalLst.Count; j++)
                {
                    int testLine = lstLogicalLst[j];
                    string testStr = lstOutput[testLine];
                    if ((testLine > thisLine) && (testLine < nextLine))
                    {
                        // Only "Virtual Drive:" lines that also carry "Target Id:" become volumes.
                        if (testStr.Contains("Target Id:"))
                        {
                            VirtualDiskInfo vdInfo = new VirtualDiskInfo();
                            // The line is split at parentheses so the piece holding the target ID
                            // is parsed alone, e.g. "Virtual Drive: 0 (Target Id: 2)" gives the
                            // piece "Target Id: 2" and so 2.
                            string[] splitStr = testStr.Split(new char[] { '(', ')' }, System.StringSplitOptions.None);
                            List<string> lstsplitStr = new List<string>(splitStr);

                            vdInfo.m_nTargetID = GetParseIntValue(lstsplitStr.Find(x => x.Contains("Target Id:")));
                            raidInfo.m_lstVirtualDisk.Add(vdInfo);
                        }
                    }
                    if (testLine > nextLine)
                    {
                        break;
                    }
                }

                for (; k < lstPhysicalLst.Count; k++)
                {
                    int testLine = lstPhysicalLst[k];
                    string testStr = lstOutput[testLine];
                    if ((testLine > thisLine) && (testLine < nextLine))
                    {
                        PhysicalDiskInfo pdInfo = new PhysicalDiskInfo();
                        // The slot number is the integer after the colon of the "Slot Number:"
                        // line.
                        pdInfo.m_nSlotNumber = GetParseIntValue(testStr);
                        raidInfo.m_lstPhysicalDisk.Add(pdInfo);
                    }
                    if (testLine > nextLine)
                    {
                        break;
                    }
                }
                lstRaidDriveGroupInfo.Add(raidInfo);
            }
        }

        private void UpdateStatusRaidDriveGroup(ref List<RaidDriveGroupInfo> lstRaidDriveGroupInfo)
        {
            List<string> lstOutput = new List<string>();
            if (GetCLIShowSummaryOutputString(ref lstOutput) == RET_TYPE._ERROR)
            {
                return;
            }

            if (lstOutput == null || lstOutput.FindAll(x => x.Contains("Exit Code: 0x00")).Count == 0)
            {
                //출력값 중에 Success를 나타내는 "Exit Code: 0x00" 구문 있는지 확인합니다. 없으면 반환합니다.
                return;
            }

            // The bus number is read from this line further down; strBus is null if no line
            // contains "ProductName".
            string strBus = lstOutput.Find(x => x.Contains("ProductName"));
            // Maps line index to text for every line holding "State" but not "Power", so
            // power-state lines are never taken as a drive's state.
            Dictionary<int, string> dicStateLine = new Dictionary<int, string>();
            for (int i = 0; i < lstOutput.Count; i++)
            {
                if ((lstOutput[i] != null) && (lstOutput[i].Contains("State")) && (!lstOutput[i].Contains("Power")))
                {
                    dicStateLine.Add(i, lstOutput[i]);
                }
            }

            UInt32 nBusNumber = 0;
            // Trace: "X (Bus 3, Device 0)" splits into "X ", "Bus 3", " Device 0", "". The piece
            // "Bus 3" is then split on the space, and its second token gives 3. With no "Bus "
            // piece the number stays 0.
            string[] splitStr = strBus.Split(new char[] { '(', ')', ',' }, System.StringSplitOptions.None);
            List<string> lstsplitStr = new List<string>(splitStr);
            string busStr = lstsplitStr.Find(x => x.Contains("Bus "));
            if (busStr != null)
            {
                nBusNumber = Convert.ToUInt32(busStr.Split(new char[] { ' ' })[1]);
            }

            foreach (RaidDriveGroupInfo driveGroup in lstRaidDriveGroupInfo)
            {
                foreach (VirtualDiskInfo volume in driveGroup.m_lstVirtualDisk)
                {
                    //Target ID
                    string testStr = lstOutput.Find(x => x.Contains("Target Id " + volume.m_nTargetID));
                    int thisLine = lstOutput.IndexOf(testStr);
                    int nextLine = GetNextNumber(dicStateLine.Keys.ToList<int>(), thisLine);
                    string status = GetParseStringValue(lstOutput[nextLine]);
                    volume.m_nStatus = ConvertStrToIntelVirtualStatus(status);
                    // The bus number is stored as the port, which UpdateDiskSpaceRaidDriveGroup
                    // compares with scsiPort.
                    volume.m_nPort = nBusNumber;
                }


                foreach (PhysicalDiskInfo physicalDisk in driveGroup.m_lstPhysicalDisk)
                {
                    //Slot Number
                    int thisLine = lstOutput.FindIndex(x => x.EndsWith("Slot " + physicalDisk.m_nSlotNumber));
                    if (thisLine < 0)
                    {
                        continue;
                    }
                    int nextLine = GetNextNumber(dicStateLine.Keys.ToList<int>(), thisLine);
                    string status = GetParseStringValue(lstOutput[nextLine]);
                    physicalDisk.m_nStatus = ConvertStrToIntelPhysicalStatus(status);
                }
            }
        }

        private void UpdateDiskSpaceRaidDriveGroup(ref List<RaidDriveGroupInfo> lstRaidDriveGroupInfo)
        {
            // The system drive list is read once and shared by every volume.
            DriveInfo[] drives = DriveInfo.GetDrives();

            foreach (RaidDriveGroupInfo driveGroup in lstRaidDriveGroupInfo)
            {
                foreach (VirtualDiskInfo volume in driveGroup.m_lstVirtualDisk)
                {
                    // Volumes with no match on both port and target ID keep their default name and
                    // sizes.
                    DiskVolumeInfo pdvInfo = lstDiskVolumeInfo.Find(x => x.scsiPort == volume.m_nPort && x.scsiTargetId == volume.m_nTargetID);
                    if (pdvInfo != null)
                    {
                        // The match uses Contains on the drive's root name, so "D:" matches "D:\".
                        DriveInfo selectedDriveInfo = drives.FirstOrDefault(x => x.Name.Contains(pdvInfo.driveVolumeName));
                        if (selectedDriveInfo != null)
                        {
                            volume.m_strName = pdvInfo.driveVolumeName;
                            volume.m_nTotalSpace = Convert.ToUInt64(selectedDriveInfo.TotalSize);
                            volume.m_nFreeSpace = Convert.ToUInt64(selectedDriveInfo.TotalFreeSpace);
                            // Trace: total 500 and free 300 give used 200, and the ratio is 200 *
                            // 100 / 500 = 40. Integer division truncates, and the zero check below
                            // keeps a zero-size drive from dividing by zero.
                            volume.m_nUsedSpace = volume.m_nTotalSpace - volume.m_nFreeSpace;

                            if (volume.m_nTotalSpace != 0)
                            {
                                volume.m_nUsedRatio = Convert.ToInt32((volume.m_nUsedSpace * 100) / volume.m_nTotalSpace);
                            }
                            else
                            {
                                volume.m_nUsedRatio = 0;
                            }
                        }
                    }
                }
            }

        }

        /// <summary>
        /// Returns the smallest key greater than thisLine, e.g. keys {12, 23, 30} with thisLine 20
        /// give 23. Returns Int32.MaxValue when no key is greater.
        /// </summary>
        private int GetNextNumber(List <int> Keys, int thisLine)
        {
            int MinValue = Int32.MaxValue;

            foreach (int test in Keys)
            {
                if (test > thisLine)
                {
                    if (test < MinValue)
                    {
                        MinValue = test;
                    }
                }
            }
            return MinValue;
        }

        private INTEL_RAID_VIRTUAL_STATUS ConvertStrToIntelVirtualStatus(string stateStr)
        {
            // Matching is case-insensitive through ToLower. Any text not listed, including "",
            // maps to offline.
            switch (stateStr.ToLower())
            {
                case "offline":
                    return INTEL_RAID_VIRTUAL_STATUS._OFFLINE;
                case "optimal":
                    return INTEL_RAID_VIRTUAL_STATUS._OPTIMAL;
                case "partially degraded":
                    return INTEL_RAID_VIRTUAL_STATUS._PARTIAL_DEGRADED;
                case "degraded":
                    return INTEL_RAID_VIRTUAL_STATUS._DEGRADED;
            }
            return INTEL_RAID_VIRTUAL_STATUS._OFFLINE;
        }

        private INTEL_RAID_PHYSICAL_STATUS ConvertStrToIntelPhysicalStatus(string stateStr)
        {
            // As for volumes, the comparison is case-insensitive, and any state not listed,
            // including "", maps to offline.
            switch (stateStr.ToLower())
            {
                case "offline":
                    return INTEL_RAID_PHYSICAL_STATUS._OFFLINE;
                case "online":
                    return INTEL_RAID_PHYSICAL_STATUS._ONLINE;
                case "unconfigured good":
                    return INTEL_RAID_PHYSICAL_STATUS._UNCONFIG_GOOD;
                case "unconfigured bad":
                    return INTEL_RAID_PHYSICAL_STATUS._UNCONFIG_BAD;
                case "failed":
                    return INTEL_RAID_PHYSICAL_STATUS._FAILED;
                case "rebuild":
                    return INTEL_RAID_PHYSICAL_STATUS._REBUILD;
                case "foreign":
                    return INTEL_RAID_PHYSICAL_STATUS._FOREIGN;
                case "hot spare":
                    return INTEL_RAID_PHYSICAL_STATUS._HOTSPARE;
            }
            return INTEL_RAID_PHYSICAL_STATUS._OFFLINE;
        }

        public bool IsExist()
        {
            // Reports the adapter as present without any check.
            return true;
        }

        /// <summary>
        /// MegaCli 명령어를 수행하여 결과를 lstOutput에 저장합니다.
        /// </summary>
        /// <param name="lstOutput"></param>
        /// <returns></returns>
        private RET_TYPE GetCLICfgDsplyOutputString(ref List<string> lstOutput)
        {
            // When cfgdsply.log exists in the working directory, its lines are used and the tool
            // is not run.
            if(GetCLICfgDsplyOutputStringTest(ref lstOutput) == RET_TYPE._SUCCESS)
            {
            return RET_TYPE._SUCCESS;
            }
            try
            {
                // Clears the list so a failed read leaves no stale lines behind.
                lstOutput.Clear();

                Process p = new Process();
                p.StartInfo.FileName = cliToolPath;
                p.StartInfo.Arguments = "-CfgDsply -aALL -noLog";
                p.StartInfo.WindowStyle = ProcessWindowStyle.Hidden;
                p.StartInfo.RedirectStandardOutput = true;
                p.StartInfo.UseShellExecute = false;
                p.StartInfo.CreateNoWindow = true;
                p.Start();
                // Reads standard output line by line until it ends. Lines are trimmed so that
                // later Contains and EndsWith matches ignore indentation and trailing spaces.
                while (!p.StandardOutput.EndOfStream)
                {
                    var source = p.StandardOutput.ReadLine();
                    if (source != null) 
                        lstOutput.Add(source.Trim());
                }
                p.Dispose();
                return RET_TYPE._SUCCESS;
            }
            catch (Exception e)
            {
                // Any exception, such as the executable not being found, is logged and turned into
                // _ERROR.
                NVRUtil.OutputDebugString( 2,this, "### IntelStorageRaidInfo:: GetOutputString exception error - " + e.Message + " ");

                return RET_TYPE._ERROR;
            }
        }

        /// <summary>
        /// MegaCli 명령어를 수행하여 결과를 lstOutput에 저장합니다.
        /// </summary>
        /// <param name="lstOutput"></param>
        /// <returns></returns>
        private RET_TYPE GetCLIShowSummaryOutputString(ref List<string> lstOutput)
        {
            // When showSummary.log exists in the working directory, its lines are used and the
            // tool is not run.
            if (GetCLIShowSummaryOutputStringTest(ref lstOutput) == RET_TYPE._SUCCESS)
            {
                return RET_TYPE._SUCCESS;
            }
            try
            {
                lstOutput.Clear();

                Process p = new Process();
                p.StartInfo.FileName = cliToolPath;
                p.StartInfo.Arguments = "-ShowSummary -aALL -noLog";
                p.StartInfo.WindowStyle = ProcessWindowStyle.Hidden;
                p.StartInfo.RedirectStandardOutput = true;
                p.StartInfo.UseShellExecute = false;
                p.StartInfo.CreateNoWindow = true;
                p.Start();
                while (!p.StandardOutput.EndOfStream)
                {
                    var source = p.StandardOutput.ReadLine();
                    if (source != null)
                        lstOutput.Add(source.Trim());
                }
                p.Dispose();
                return RET_TYPE._SUCCESS;
            }
            catch (Exception e)
            {
                NVRUtil.OutputDebugString(2, this, "### IntelStorageRaidInfo:: GetOutputString exception error - " + e.Message + " ");

                return RET_TYPE._ERROR;
            }
        }

        /// <summary>
        /// Reads cfgdsply.log from the current directory, one trimmed line per entry. Returns
        /// _ERROR only when the file does not exist.
        /// </summary>
        private RET_TYPE GetCLICfgDsplyOutputStringTest(ref List<string> lstOutput)
        {
            string strFileName = "cfgdsply.log";

            if (!File.Exists(strFileName))
            {
                return RET_TYPE._ERROR;
            }
            FileStream fStream = new FileStream(strFileName, FileMode.Open);
            TextReader fReader = new StreamReader(fStream);

            lstOutput.Clear();

            while(true)
            {
                string temp = fReader.ReadLine();
                if (temp == null)
                    break;
                lstOutput.Add(temp.Trim());
            }
            fStream.Dispose();
            fReader.Dispose();
            return RET_TYPE._SUCCESS;
        }

        /// <summary>
        /// Reads showSummary.log in the same way, returning _ERROR only when the file does not
        /// exist.
        /// </summary>
        private RET_TYPE GetCLIShowSummaryOutputStringTest(ref List<string> lstOutput)
        {
            string strFileName = "showSummary.log";

            if (!File.Exists(strFileName))
            {
                return RET_TYPE._ERROR;
            }
            FileStream fStream = new FileStream(strFileName, FileMode.Open);
            TextReader fReader = new StreamReader(fStream);

            lstOutput.Clear();

            while (true)
            {
                string temp = fReader.ReadLine();
                if (temp == null)
                    break;
                lstOutput.Add(temp.Trim());
            }
            fStream.Dispose();
            fReader.Dispose();
            return RET_TYPE._SUCCESS;
        }
    }
}
