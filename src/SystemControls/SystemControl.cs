/*
 * Carries out health-check requests and turns drive changes into DISK_ADDED and DISK_REMOVED
 * events for the master system manager. It holds the RAID info manager, the performance monitoring
 * manager, the device-change window and the last known list of SCSI drive names. Drive changes
 * arrive through WMManager's Event, carrying a unit mask from a device broadcast, or through
 * OnDriveChange, which diffs a fresh SCSI drive list against the stored one; both paths refresh
 * that list. Request dispatches RAID-info and monitoring-snapshot commands and reports RESULT_FAIL
 * when the lookup fails.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;

using CommonLib;
using CommonLib.Control;
using DllHealthChkMan.Contents.RaidInfo;
using DllHealthChkMan.Contents.ServerMonitoring;
using DllHealthChkMan.Contents.WM;

using LOG = CommonLib.Control.NVRUtil;

namespace DllHealthChkMan.SystemControls
{
    class SystemControl
    {
        /// <summary>
        /// These fields are static, so constructing another SystemControl replaces the managers
        /// every instance uses.
        /// </summary>
        private static HealthChkInputSink m_healthchkInputSink;
        private static RaidInfoManager m_RaidInfoManager;
        private static WMManager m_WMManager;
        private static MonitoringManager m_MonitoringManager;
        private List<string> m_lstSCSIDrive;

        public SystemControl()
        {
            m_RaidInfoManager = new RaidInfoManager();
            m_MonitoringManager = new MonitoringManager();
            m_lstSCSIDrive = MSLib.Units.NVRUtil.GetCurrentSCSIDrive();
            m_WMManager = new WMManager();
            m_WMManager.Event += m_WMManager_Event;
        }

        /// <summary>
        /// driveIndex is the broadcast's unit mask, and WParam picks DISK_ADDED or DISK_REMOVED.
        /// </summary>
        private void m_WMManager_Event(Message msg, int driveIndex)
        {
            using (EventObj eventObj = new EventObj())
            {
                switch ((DBT)(int)msg.WParam)
                {
                    case DBT.DBT_DEVICEARRIVAL:
                        // Tests bits 0 to 25, A: to Z:, and sends one event per set bit, e.g. a
                        // mask of 12 sends C: as 4 and then D: as 8, reusing one EventObj.
                        for (int driveMask = 1; driveMask <= 1 << 25; driveMask <<= 1)
                        {
                            if ((driveIndex & driveMask) == driveMask)
                            {
                                eventObj.m_nCommand = EVENT_TYPE.DISK_ADDED;
                                eventObj.m_nParam = driveMask;
                                DllMstrSysMan.MstrSysManager.GetInstance().OnEvent(eventObj);
                            }
                        }
                        // Refreshing the SCSI list here keeps a later OnDriveChange from reporting
                        // the same drives again.
                        m_lstSCSIDrive = MSLib.Units.NVRUtil.GetCurrentSCSIDrive();
                        break;
                    case DBT.DBT_DEVICEREMOVECOMPLETE:
                        for (int driveMask = 1; driveMask <= 1 << 25; driveMask <<= 1)
                        {
                            if ((driveIndex & driveMask) == driveMask)
                            {
                                eventObj.m_nCommand = EVENT_TYPE.DISK_REMOVED;
                                eventObj.m_nParam = driveMask;
                                DllMstrSysMan.MstrSysManager.GetInstance().OnEvent(eventObj);
                            }
                        }
                        m_lstSCSIDrive = MSLib.Units.NVRUtil.GetCurrentSCSIDrive();
                        break;
                }
            }
        }

        /// <summary>
        /// Diffs the stored SCSI drive list against a fresh one and sends at most one DISK_ADDED
        /// and one DISK_REMOVED event, each with all changed letters in one mask. For example, old
        /// C:, D: and new C:, E: give added 16 and removed 8.
        /// </summary>
        public void OnDriveChange()
        {
            List<string> lstOldSCSIDrive = null;
            DRIVE_INDEX addedDrives = 0;
            DRIVE_INDEX removedDrives = 0;

            lstOldSCSIDrive = m_lstSCSIDrive;
            m_lstSCSIDrive = MSLib.Units.NVRUtil.GetCurrentSCSIDrive();

            LOG.OutputDebugString(LOG.LogLevel.CRITICAL, this, string.Format("##### OnDriveChange()  old SCSIDrive[{0}]  new SCSIDrive[{1}] #####", string.Join(", ", lstOldSCSIDrive.ToArray()), string.Join(", ", m_lstSCSIDrive.ToArray())));

            foreach (string drive in m_lstSCSIDrive)
            {
                if (!lstOldSCSIDrive.Contains(drive))
                    addedDrives |= (DRIVE_INDEX)GetDriveIndex(drive);
            }

            foreach (string drive in lstOldSCSIDrive)
            {
                if (!m_lstSCSIDrive.Contains(drive))
                    removedDrives |= (DRIVE_INDEX)GetDriveIndex(drive);
            }

            if (addedDrives != 0)
            {
                using (EventObj eventObj = new EventObj())
                {
                    eventObj.m_nCommand = EVENT_TYPE.DISK_ADDED;
                    eventObj.m_nParam = (int)addedDrives;
                    DllMstrSysMan.MstrSysManager.GetInstance().OnEvent(eventObj);
                }
            }

            if (removedDrives != 0)
            {
                using (EventObj eventObj = new EventObj())
                {
                    eventObj.m_nCommand = EVENT_TYPE.DISK_REMOVED;
                    eventObj.m_nParam = (int)removedDrives;
                    DllMstrSysMan.MstrSysManager.GetInstance().OnEvent(eventObj);
                }
            }
        }

        private int GetDriveIndex(string driveName)
        {
            // An empty name gives 0, adding nothing to the mask; "E:" gives 1 << 4 = 16.
            if (driveName.Length <= 0 || driveName[1] != ':')
                return 0;

            int upper = driveName[0] - 'A';
            return 1 << upper;
        }

        public void Initialize(HealthChkInputSink inputSink)
        {
            m_healthchkInputSink = inputSink;
        }

        private bool IsWriteBandwidthExceed(uint writeBandwidth)
        {
            // Floating-point division by 1024, e.g. 204800 gives 200, compared strictly against
            // the threshold.
            double writeMBps = writeBandwidth / 1024d;

            if (writeMBps > DEF_NETWORK.WRITE_BANDWIDTH_EXCEED_MBPS)
                return true;

            return false;
        }

        public RET_TYPE GetRaidInfo(ref RequestObj reqObj)
        {
            try
            {
                return m_RaidInfoManager.GetAllRaidDriveGroupInfo(ref reqObj);
            }
            catch (Exception ex)
            {
                LOG.OutputDebugString(LOG.LogLevel.ERROR, this, "### DllHealthChkMan:: getRaidInfo() error : " + ex.Message);
                return RET_TYPE.RESULT_FAIL;
            }
        }

        public RET_TYPE GetMonitoringServerInfo(ref RequestObj reqObj)
        {
            try
            {
                // Cleared first, so a failed lookup leaves the caller an empty list.
                reqObj.m_lstData.Clear();

                MonitoringServerInfo serverInfo = m_MonitoringManager.GetCurrentServerInfo();

                if (serverInfo != null)
                {
                    reqObj.m_lstData.Add(serverInfo);
                    return RET_TYPE.RESULT_SUCCESS;
                }

                // No snapshot exists before the first timer tick after StartService, so early
                // requests fail.
                return RET_TYPE.RESULT_FAIL;
            }
            catch (Exception ex)
            {
                LOG.OutputDebugString(LOG.LogLevel.ERROR, this, "### DllHealthChkMan:: GetMonitoringServerInfo() error : " + ex.ToString());
                return RET_TYPE.RESULT_FAIL;
            }
        }

        public RET_TYPE Request(ref RequestObj reqObj)
        {
            switch (reqObj.m_nCommand)
            {
                case REQ_TYPE.REQ_GET_RAID_INFO:
                    // m_nResCode is set to success before the lookup and left so when the lookup
                    // fails; failure shows only through the returned RET_TYPE.
                    reqObj.m_nResCode = RES_CODE.RES_SUCCESS;
                    if (GetRaidInfo(ref reqObj) == RET_TYPE.RESULT_FAIL)
                        return RET_TYPE.RESULT_FAIL;
                    break;
                case REQ_TYPE.REQ_GET_MONITORING_SERVER_INFO:
                    reqObj.m_nResCode = RES_CODE.RES_SUCCESS;
                    if (GetMonitoringServerInfo(ref reqObj) == RET_TYPE.RESULT_FAIL)
                        return RET_TYPE.RESULT_FAIL;
                    break;
            }

            // Unknown commands also return success, with the request unchanged.
            return RET_TYPE.RESULT_SUCCESS;
        }

        public void StartService()
        {
            if (m_MonitoringManager != null)
                m_MonitoringManager.StartService();
        }

        public void StopService()
        {
            if (m_MonitoringManager != null)
                m_MonitoringManager.StopService();
        }
    }
}
