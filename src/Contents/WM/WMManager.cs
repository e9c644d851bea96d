/*
 * Raises Event when a fixed local drive letter appears or disappears, by watching WM_DEVICECHANGE
 * broadcasts on a hidden, minimized form. The constructor records the fixed drive letters present
 * at start as a bitmask in driveinfo. WndProc hands arrival and removal-complete messages to
 * CheckDiskChange. CheckDiskChange reads the volume broadcast's unit mask, raises Event only when
 * a letter's recorded state changes, and updates driveinfo to match.
 */
using System;
using System.Windows.Forms;

using System.Runtime.InteropServices;
using System.Security.Permissions;
using System.Management;

using CommonLib;
using CommonLib.Control;

using LOG = CommonLib.Control.NVRUtil;
namespace DllHealthChkMan.Contents.WM
{
    class WMManager : Form
    {
        public delegate void CheckDiskChangeHandler(Message msg);

        public delegate void EventHandler(Message msg, int driveIndex);

        /// <summary>
        /// Raised with the original message and the unit mask of the changed drive letters; the
        /// message's WParam tells arrival from removal.
        /// </summary>
        public event EventHandler Event;

        /// <summary>
        /// dbch_devicetype of a logical volume; only its broadcast carries a unit mask.
        /// </summary>
        private const int DBT_DEVTYP_VOLUME = 0x00000002;

        /// <summary>
        /// One bit per known fixed drive letter, with A: as bit 0, e.g. C: and D: give 4 + 8 = 12.
        /// </summary>
        private int driveinfo;

        public WMManager()
        {
            InitializeDriveInfo();

            ShowInTaskbar = false;
            WindowState = FormWindowState.Minimized;
            // Showing the form creates its window handle; without one, WM_DEVICECHANGE broadcasts
            // never reach WndProc.
            Show();
            LOG.OutputDebugString(LOG.LogLevel.ERROR, this, "### WMManager::###########Initialize done.......");
        }

        protected override void WndProc(ref Message msg)
        {
            base.WndProc(ref msg);

            if ((WM)msg.Msg != WM.DEVICECHANGE)
            {
                return;
            }

            switch ((DBT)(int)msg.WParam)
            {
                case DBT.DBT_DEVICEARRIVAL:
                case DBT.DBT_DEVICEREMOVECOMPLETE:
                    CheckDiskChangeHandler OnEvent = new CheckDiskChangeHandler(CheckDiskChange);
                    // BeginInvoke runs CheckDiskChange on a thread-pool thread and EndInvoke
                    // blocks until it ends, so the structure at LParam is read and Event has
                    // returned before WndProc does.
                    OnEvent.EndInvoke(OnEvent.BeginInvoke(msg, null, ""));
                    break;
            }
        }

        
        private void InitializeDriveInfo()
        {
            driveinfo = 0;
            string query = string.Format("SELECT Name, DriveType " +
                      "  FROM Win32_LogicalDisk WHERE DriveType = {0}", (int)CommonLib.DRIVE_TYPE.Fixed);

            ManagementObjectSearcher MOSearcher = new ManagementObjectSearcher(query);
            ManagementObjectCollection diskInfos = MOSearcher.Get();
    
            foreach (ManagementObject diskInfo in diskInfos)
            {
                string deviceInfo = (string)diskInfo["Name"];

                // Only names whose second character is a colon, such as "D:", set a bit: 'D' - 'A'
                // = 3 gives 8.
                if (deviceInfo.Length > 0 && deviceInfo[1] == ':')
                {
                    int upper = deviceInfo[0] - 'A';
                    driveinfo += 1 << upper;
                }
            }
        }


        private void CheckDiskChange(Message msg)
        {
            try
            {
                // Any exception here, including one from an Event handler, is discarded by the
                // empty catch, so nothing is reported for that message.
                DEV_BROADCAST_VOLUME dbv = (DEV_BROADCAST_VOLUME)Marshal.PtrToStructure(msg.LParam, typeof(DEV_BROADCAST_VOLUME));

                if (Event == null || dbv.dbcv_devicetype != DBT_DEVTYP_VOLUME)
                {
                    return;
                }

                switch ((DBT)(int)msg.WParam)
                {
                    case DBT.DBT_DEVICEARRIVAL:
                        {
                            string findDrive = string.Format("{0}:", (DRIVE_INDEX)(dbv.dbcv_unitmask)); 
                            string query = string.Format("SELECT Name, VolumeName, Description, FreeSpace, Size, DriveType, DeviceID " +
                            "  FROM Win32_LogicalDisk WHERE Name = \"{0}\"", findDrive);

                            ManagementObjectSearcher MOSearcher = new ManagementObjectSearcher(query);
                            ManagementObjectCollection diskInfos = MOSearcher.Get();

                            foreach (ManagementObject diskInfo in diskInfos)
                            {
                                // Only local disk
                                CommonLib.DRIVE_TYPE driveType = (CommonLib.DRIVE_TYPE)(uint)diskInfo["DriveType"];

                                // Reported only for a fixed drive whose bit is not yet set, so
                                // removable media and a repeated arrival are ignored.
                                if (((driveinfo & dbv.dbcv_unitmask) == 0) && driveType == CommonLib.DRIVE_TYPE.Fixed)
                                {
                                    Event(msg, dbv.dbcv_unitmask);
                                    driveinfo |= dbv.dbcv_unitmask;

                                    LOG.OutputDebugString(LOG.LogLevel.ERROR, null, string.Format("DllHealthChkMan  WMManager - Local Disk Added [{0}]", findDrive));
                                }
                            }
                            break;
                        }
                    case DBT.DBT_DEVICEREMOVECOMPLETE:
                        {
                            // Only letters recorded in driveinfo are reported, so removing a drive
                            // that was never seen as fixed raises nothing.
                            if ((driveinfo & dbv.dbcv_unitmask) != 0)
                            {
                                Event(msg, dbv.dbcv_unitmask);
                                // XOR clears the removed letter's bit, e.g. 12 ^ 8 = 4 when D:
                                // leaves C: and D:.
                                driveinfo ^= dbv.dbcv_unitmask;

                                string driveName = string.Format("{0}:", (DRIVE_INDEX)(dbv.dbcv_unitmask));
                                LOG.OutputDebugString(LOG.LogLevel.ERROR, null, string.Format("DllHealthChkMan  WMManager - Local Disk Removed [{0}]", driveName));
                            }
                            break;
                        }
                }
            }
            catch (Exception)
            {
            }
        }

    }

}
