/*
 * Watches RAID health. At construction it maps each logical volume to the SCSI port and target id
 * of its disks through WMI and registers IntelStorageRaidInfo as the vendor source. A thread-pool
 * timer then polls every vendor for drive group status, handing each vendor the volume map. Each
 * poll that finds groups sends the full result to MstrSysManager as a RAID_STATUS_INFO event. That
 * result is compared with the previous poll in lstRaidDriveGroupInfo, and a status transition
 * raises a RAID_ERROR or RAID_REBUILD_FAILED event. GetAllRaidDriveGroupInfo serves the same data
 * on request; the volume map is built only once, in the constructor.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading;


using Microsoft.Win32;

using CommonLib;
using CommonLib.Control;

using DllMstrSysMan;

using System.Management;  

namespace DllHealthChkMan.Contents.RaidInfo
{
    public sealed class RaidInfoManager
    {
        #region constant
        private const int DEFAULT_REFRESH_INTERVAL = 10000; // 10sec

        /// <summary>
        /// Log levels passed as the first argument to NVRUtil.OutputDebugString.
        /// </summary>
        private const int INFO = 2;
        private const int DEBUG = 3;
        private const int NORMAL = 4;

        /// <summary>
        /// Outcome of comparing two polls; the timer acts only on the two error values.
        /// </summary>
        private enum RAIDDISK_CHECK_RESULT
        {
            NOERR = 0,
            CHECK_FAIL,
            RAID_ERROR_FOUND,
            RAID_REBUILD_ERROR_FOUND
        }

        #endregion


        #region private Member
        /// <summary>
        /// Sources of drive group status, queried in order; the group lists they return are
        /// concatenated.
        /// </summary>
        private List<RaidVendorInfo> lstRaidVendorInfo;
        /// <summary>
        /// Snapshot from the previous poll, null until the first comparison;
        /// CheckRaidDriveGroupInfoChange replaces it with the current poll on every return.
        /// </summary>
        private List<RaidDriveGroupInfo> lstRaidDriveGroupInfo;

        /// <summary>
        /// Volume name with SCSI port and target id, one entry per disk behind each volume.
        /// </summary>
        private List<DiskVolumeInfo> lstDiskVolumeInfo;

        private System.Threading.Timer CheckTimer;
        #endregion

        #region Constructor
        public RaidInfoManager()
        {
            // Builds the volume map before the timer exists, so the first poll already has it.
            InitializeComponent();
            CheckTimer = new System.Threading.Timer(CheckTimer_Elapsed);
            // First poll after one second, then every ten seconds.
            CheckTimer.Change(1000, DEFAULT_REFRESH_INTERVAL);
            NVRUtil.OutputDebugString(INFO, this, "### RaidInfoManager::###########Initialize done.......");
        }
        #endregion

        #region Methods
        /// <summary>
        /// lstRaidDriveGroupInfo starts null, so the first comparison checks absolute status
        /// instead of changes.
        /// </summary>
        private void InitializeComponent()
        {
            lstRaidVendorInfo = new List<RaidVendorInfo>();
            lstRaidDriveGroupInfo = null;

            lstDiskVolumeInfo = new List<DiskVolumeInfo>();

            UpdateDiskVolumeInfo();

            lstRaidVendorInfo.Add(new IntelStorageRaidInfo());
        }


        private void UpdateDiskVolumeInfo()
        {
            try
            {
                // Cleared first so a rebuild does not append to old entries.
                lstDiskVolumeInfo.Clear();

                ManagementScope managementScope = new ManagementScope(@"\\.\ROOT\cimv2");
                ObjectQuery objectQuery = new ObjectQuery("SELECT * FROM Win32_LogicalDisk");
                ManagementObjectSearcher searcher = new ManagementObjectSearcher(managementScope, objectQuery);
                ManagementObjectCollection partitionCollection = searcher.Get();

                // Walks from Win32_LogicalDisk to Win32_DiskPartition to Win32_DiskDrive; a volume
                // with no related partition or drive adds no entry.
                foreach (ManagementObject partition in partitionCollection)
                {
                    DiskVolumeInfo diskVolumeInfo = new DiskVolumeInfo();
                    diskVolumeInfo.driveVolumeName = (String)partition["Name"];

                    foreach (ManagementObject pmObject in partition.GetRelated("Win32_DiskPartition"))
                    {
                        foreach (ManagementObject DrObject in pmObject.GetRelated("Win32_DiskDrive"))
                        {
                            // The check is on SCSIBus and SCSITargetId, but SCSIPort is the value
                            // read; a volume spanning several disks is added once per disk, each
                            // entry with that disk's values.
                            if (DrObject["SCSIBus"] != null && DrObject["SCSITargetId"] != null )
                            {
                                // A fresh object for each disk; reusing one object would make
                                // every added entry show the last disk's values.
                                diskVolumeInfo = new DiskVolumeInfo { driveVolumeName = diskVolumeInfo.driveVolumeName };
                                diskVolumeInfo.scsiPort = Convert.ToUInt32(DrObject["SCSIPort"]);
                                diskVolumeInfo.scsiTargetId = Convert.ToInt32(DrObject["SCSITargetId"]);

                                lstDiskVolumeInfo.Add(diskVolumeInfo);

                                NVRUtil.OutputDebugString(String.Format("### DllHealthChk::UpdatePhysicalDiskValumeInfo() Get DiskVolumeInfo volumeName[{0}] scsiPort[{1}] scsiTargetId[{2}]", diskVolumeInfo.driveVolumeName, diskVolumeInfo.scsiPort, diskVolumeInfo.scsiTargetId));
                            }
                        }
                    }
                }

            }
            catch (Exception e)
            {
                // On an exception the list keeps the entries added so far, and they are still
                // printed below.
                NVRUtil.OutputDebugString(String.Format("### DllHealthChk::RaidInfoManager::UpdateDiskVolumeInfo() exception - [{0}] ###\n", e.Message));
            }

            PrintDiskVolumeInfo();
        }

        private void PrintDiskVolumeInfo()
        {
            foreach (DiskVolumeInfo info in lstDiskVolumeInfo)
            {
                NVRUtil.OutputDebugString(INFO, this, String.Format("### DllHealthChk::RaidInfoManager::UpdateDiskVolumeInfo()   DiskName[{0}] : SCSIPort[{1}] SCSITargetId[{2}]", info.driveVolumeName, info.scsiPort, info.scsiTargetId));
            }
        }


        private void CheckTimer_Elapsed(Object sender)
        {
            try
            {
                List<RaidDriveGroupInfo> lstCurrentRaidDriveGroupInfo = GetAllCurrentRaidDriveGroupInfo();
                
                // An empty or null result returns before the comparison, so the previous snapshot
                // stays the baseline for the next poll.
                if (lstCurrentRaidDriveGroupInfo == null || lstCurrentRaidDriveGroupInfo.Count == 0)
                {
                    return;
                }

                // notice all info to UI

                using (EventObj evt = new EventObj())
                {
                    evt.m_nCommand = EVENT_TYPE.RAID_STATUS_INFO;
                    // The status event goes out on every poll that has groups, whether or not
                    // anything changed; the EventObj is disposed when the using block ends.
                    evt.m_lstData.AddRange(lstCurrentRaidDriveGroupInfo);

                    MstrSysManager.GetInstance().OnEvent(evt);

                    StringBuilder builder = new StringBuilder();
                    
                    builder.Append(String.Format("### DllHealthChk::RaidInfoManager::CheckTimer_Elapsed() modified - send evt command[RAID_STATUS_INFO] lstData.Count[{0}] ", evt.m_lstData.Count));

                    foreach (BaseObj obj in evt.m_lstData)
                    {
                        // The cast assumes m_lstData holds only the drive groups added above.
                        RaidDriveGroupInfo driveGroup = (RaidDriveGroupInfo)obj;

                        builder.Append(String.Format(" ##DriveGroup  vendor[{0}] index[{1}]", driveGroup.m_nDeviceVendor.ToString(), driveGroup.m_nIndex));

                        foreach (VirtualDiskInfo info in driveGroup.m_lstVirtualDisk)
                        {
                            builder.Append(String.Format("  @@VirtualDisk  Name[{0}] Status[{1}] TargetID[{2}] Port[{3}] TotalSpace[{4}] UsedSpace[{5}] FreeSpace[{6}] UsedRatio[{7}]"
                                                        , info.m_strName, info.m_nStatus, info.m_nTargetID, info.m_nPort, info.m_nTotalSpace, info.m_nUsedSpace, info.m_nFreeSpace, info.m_nUsedRatio));
                        }

                        foreach (PhysicalDiskInfo info in driveGroup.m_lstPhysicalDisk)
                        {
                            builder.Append(String.Format("  &&PhysicalDisk  SlotNumber[{0}] Status[{1}]", info.m_nSlotNumber, info.m_nStatus));
                        }
                    }

                    // One log line per poll carries every group, virtual disk and physical disk.
                    NVRUtil.OutputDebugString(DEBUG, this, builder.ToString());
                }

                
                //CheckRaidDriveGroupInfoChange
                RAIDDISK_CHECK_RESULT res = CheckRaidDriveGroupInfoChange(lstCurrentRaidDriveGroupInfo);

                //notice some error
                switch (res)
                {
                    // Both error events carry the whole current group list, not just the group
                    // that changed; NOERR sends nothing.
                    case RAIDDISK_CHECK_RESULT.RAID_ERROR_FOUND:
                        using (EventObj evt = new EventObj())
                        {

                            evt.m_nCommand = EVENT_TYPE.RAID_ERROR;
                            evt.m_lstData.AddRange(lstCurrentRaidDriveGroupInfo);

                            MstrSysManager.GetInstance().OnEvent(evt);

                            NVRUtil.OutputDebugString(DEBUG, this, String.Format("### DllHealthChk::RaidInfoManager:: Send evt command[RAID_ERROR] lstData.Count[{0}] ", evt.m_lstData.Count));
                        }
                        break;
                    case RAIDDISK_CHECK_RESULT.RAID_REBUILD_ERROR_FOUND:
                        using (EventObj evt = new EventObj())
                        {
                            evt.m_nCommand = EVENT_TYPE.RAID_REBUILD_FAILED;
                            evt.m_lstData.AddRange(lstCurrentRaidDriveGroupInfo);

                            MstrSysManager.GetInstance().OnEvent(evt);

                            NVRUtil.OutputDebugString(DEBUG, this, String.Format("### DllHealthChk::RaidInfoManager:: Send evt command[RAID_REBUILD_FAILED] lstData.Count[{0}] ", evt.m_lstData.Count));
                        }

                        break;
                }


            }
            catch (Exception e)
            {
                // A failed poll is only logged, and the next tick runs as usual; if the failure
                // came before the comparison, the snapshot is unchanged.
                NVRUtil.OutputDebugString(String.Format("### DllHealthChk::RaidInfoManager::CheckTimer_Elapsed() exception - [{0}] ###\n", e.Message));
            }
        }

        /// <summary>
        /// Returns null only when the vendor list is missing. Otherwise it returns a list, possibly
        /// empty, of all groups from the vendors that returned one.
        /// </summary>
        private List<RaidDriveGroupInfo> GetAllCurrentRaidDriveGroupInfo()
        {

            List<RaidDriveGroupInfo> lstCurrentRaidDriveGroupInfo = new List<RaidDriveGroupInfo>();

            if (lstRaidVendorInfo == null)
            {
                return null;
            }

            // get all vendor info

            foreach (RaidVendorInfo info in lstRaidVendorInfo) 
            {
                if(info != null)
                {
                    info.SetDiskVolumeInfo(lstDiskVolumeInfo);

                    List<RaidDriveGroupInfo> lstChildInfo = info.GetCurrentRaidDriveGroupInfo();
                    if(lstChildInfo != null)
                        lstCurrentRaidDriveGroupInfo.AddRange(lstChildInfo);
                }
            }

            return lstCurrentRaidDriveGroupInfo;
        }

        /// <summary>
        /// Fills reqObj from a fresh poll rather than the stored snapshot and leaves
        /// lstRaidDriveGroupInfo unchanged. It always returns RET_SUCCESS and leaves reqObj
        /// untouched when the poll gives null.
        /// </summary>
        public RET_TYPE GetAllRaidDriveGroupInfo(ref RequestObj reqObj)
        {
            List<RaidDriveGroupInfo> lstCurrentRaidDriveGroupInfo = GetAllCurrentRaidDriveGroupInfo();

                
            if (lstCurrentRaidDriveGroupInfo == null)
            {
                NVRUtil.OutputDebugString(NORMAL, this, "### RaidInfoManager::GetAllRaidDriveGroupInfo - there is no RAID Disk Info");
                return RET_TYPE.RET_SUCCESS;
            }

            

            // Existing request data is replaced, not appended to.
            reqObj.m_lstData.Clear();
            reqObj.m_lstData.AddRange(lstCurrentRaidDriveGroupInfo);

            NVRUtil.OutputDebugString(INFO, this, String.Format("### RaidInfoManager::GetAllRaidDriveGroupInfo - currentLstRaidDriveGroupInfo.Count[{0}] reqObj.m_lstData.Count[{1}]", lstCurrentRaidDriveGroupInfo.Count, reqObj.m_lstData.Count));


            return RET_TYPE.RET_SUCCESS;
        }

        /// <summary>
        /// The first call checks absolute state: any virtual disk not OPTIMAL or physical disk not
        /// ONLINE is an error. Later calls report transitions only, so a disk that stays offline
        /// raises no repeat error.
        /// </summary>
        private RAIDDISK_CHECK_RESULT CheckRaidDriveGroupInfoChange(List<RaidDriveGroupInfo> lstCurrentRaidDriveGroupInfo)
        {
            if (lstRaidDriveGroupInfo == null && lstCurrentRaidDriveGroupInfo != null)
            {
                foreach(RaidDriveGroupInfo info in lstCurrentRaidDriveGroupInfo)
                {
                    foreach (VirtualDiskInfo diskinfo in info.m_lstVirtualDisk)
                    {
                        // Within each group, virtual disks are checked before physical disks, and
                        // the first bad status returns at once.
                        if (diskinfo.m_nStatus != INTEL_RAID_VIRTUAL_STATUS.OPTIMAL)
                        {
                            lstRaidDriveGroupInfo = lstCurrentRaidDriveGroupInfo;
                            return RAIDDISK_CHECK_RESULT.RAID_ERROR_FOUND;
                        }
                    }
                    foreach (PhysicalDiskInfo diskinfo in info.m_lstPhysicalDisk)
                    {
                        if (diskinfo.m_nStatus != INTEL_RAID_PHYSICAL_STATUS.ONLINE)
                        {
                            lstRaidDriveGroupInfo = lstCurrentRaidDriveGroupInfo;
                            return RAIDDISK_CHECK_RESULT.RAID_ERROR_FOUND;
                        }
                    }
                  }
                
                lstRaidDriveGroupInfo = lstCurrentRaidDriveGroupInfo;
                return RAIDDISK_CHECK_RESULT.NOERR;
            }


            // RaidDriveGroupInfoComparer decides equality; a match ends the check with no error.
            if (lstRaidDriveGroupInfo.SequenceEqual(lstCurrentRaidDriveGroupInfo, new RaidDriveGroupInfoComparer()))
            {
                lstRaidDriveGroupInfo = lstCurrentRaidDriveGroupInfo;
                return RAIDDISK_CHECK_RESULT.NOERR;
            }

            // Groups and disks are paired by index, which assumes both polls list them in the same
            // order; only the groups and disks that both polls hold are compared.
            for(int j=0 ; j< lstRaidDriveGroupInfo.Count && j < lstCurrentRaidDriveGroupInfo.Count ; j++)
            {
                RaidDriveGroupInfo beforeDriveGroup = lstRaidDriveGroupInfo[j];
                RaidDriveGroupInfo currentDriveGroup = lstCurrentRaidDriveGroupInfo[j];

                // Within each group, physical disks are checked before virtual disks, and the
                // first transition found is the one reported.
                for (int i = 0; i < currentDriveGroup.m_lstPhysicalDisk.Count && i < beforeDriveGroup.m_lstPhysicalDisk.Count; i++)
                {
                    PhysicalDiskInfo before = beforeDriveGroup.m_lstPhysicalDisk[i];
                    PhysicalDiskInfo current = currentDriveGroup.m_lstPhysicalDisk[i];


                    // ONLINE to any other status is an error. REBUILDING to ONLINE passes as
                    // recovery. REBUILDING to any status other than REBUILDING or ONLINE is a
                    // rebuild failure.
                    if (before.m_nStatus == INTEL_RAID_PHYSICAL_STATUS.ONLINE && current.m_nStatus != INTEL_RAID_PHYSICAL_STATUS.ONLINE)
                    {
                        lstRaidDriveGroupInfo = lstCurrentRaidDriveGroupInfo;
                        return RAIDDISK_CHECK_RESULT.RAID_ERROR_FOUND;
                    }
                    if (before.m_nStatus == INTEL_RAID_PHYSICAL_STATUS.REBUILDING
                        && current.m_nStatus != INTEL_RAID_PHYSICAL_STATUS.REBUILDING && current.m_nStatus != INTEL_RAID_PHYSICAL_STATUS.ONLINE)
                    {
                        lstRaidDriveGroupInfo = lstCurrentRaidDriveGroupInfo;
                        return RAIDDISK_CHECK_RESULT.RAID_REBUILD_ERROR_FOUND;
                    }

                }

                for (int i = 0; i < currentDriveGroup.m_lstVirtualDisk.Count && i < beforeDriveGroup.m_lstVirtualDisk.Count; i++)
                {
                    VirtualDiskInfo before = beforeDriveGroup.m_lstVirtualDisk[i];
                    VirtualDiskInfo current = currentDriveGroup.m_lstVirtualDisk[i];

                    // Only a move away from OPTIMAL counts; a virtual disk that was already
                    // degraded in the last poll raises nothing.
                    if (before.m_nStatus == INTEL_RAID_VIRTUAL_STATUS.OPTIMAL && current.m_nStatus != INTEL_RAID_VIRTUAL_STATUS.OPTIMAL)
                    {
                        lstRaidDriveGroupInfo = lstCurrentRaidDriveGroupInfo;
                        return RAIDDISK_CHECK_RESULT.RAID_ERROR_FOUND;
                    }
                }

            }
                
            

            // No transition was found; as on every other return, the current poll becomes the
            // baseline.
            lstRaidDriveGroupInfo = lstCurrentRaidDriveGroupInfo;
            return RAIDDISK_CHECK_RESULT.NOERR;

        }
        #endregion
    }
}
