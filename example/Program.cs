/*
 * Runs the health-check manager once from end to end and prints each answer. It publishes memory
 * and disk counter values before starting the singleton manager, then sends it a RAID request and
 * a monitoring request. It repeats the RAID request through AcceptInput. It then brings in two
 * drives, one by extending wmi.txt and calling driveChangeEvent, the other by handing the
 * manager's window a WM_DEVICECHANGE message. Finally it reads write bandwidth for D: and stops
 * the service. Every step reads files in the working directory, and step 6 appends to wmi.txt.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Forms;

using CommonLib;
using CommonLib.Control;
using DllHealthChkMan;
using DllHealthChkMan.Contents.IOBandwidth;
using DllHealthChkMan.Contents.WM;
using Stubs;

namespace Example
{
    /// <summary>
    /// Does the master system manager's part for the machine that wmi.txt, the MegaCli logs and
    /// MSInfo.ini in the working directory describe, printing what comes back at each step.
    /// </summary>
    public static class Program
    {
        public static void Main()
        {
            Console.WriteLine("1. Publish Memory and LogicalDisk counters for C:, D: and H:");
            // 20480 becomes the Memory category's Available MBytes; the tests expect the
            // monitoring answer's used memory to be the total less this figure.
            WindowsPerformanceCounters.PublishAvailableMBytes(20480);
            // The six values fill the LogicalDisk counters in LogicalDiskCounters order: 65536
            // bytes per read, 262144 per write, queue lengths 1 and 2, and 0 seconds per read and
            // per write. Every drive gets the same values, so each disk in step 4 should show the
            // same figures.
            foreach (string drive in new[] { "C:", "D:", "H:" })
                WindowsPerformanceCounters.PublishLogicalDisk(drive, 65536, 262144, 1, 2, 0, 0);

            Console.WriteLine("2. Start the manager");
            HealthChkManager manager = HealthChkManager.GetInstance();
            Console.WriteLine("   GetInstance: {0}, StartService: {1}", manager != null, manager.StartService());

            Console.WriteLine("3. REQ_GET_RAID_INFO");
            // Request fills this object's m_lstData in place; its return value is only the result
            // code.
            RequestObj raidReq = new RequestObj { m_nCommand = REQ_TYPE.REQ_GET_RAID_INFO, ManType = MAN_TYPE.SYSTEM };
            Console.WriteLine("   Request: {0}", manager.Request(raidReq));
            // The typed foreach casts each BaseObj element, so the list must hold only
            // RaidDriveGroupInfo objects here.
            foreach (RaidDriveGroupInfo group in raidReq.m_lstData)
            {
                Console.WriteLine("   Group {0} vendor {1}", group.m_nIndex, group.m_nDeviceVendor);
                foreach (VirtualDiskInfo vd in group.m_lstVirtualDisk)
                    Console.WriteLine("     Virtual disk target {0} port {1} state {2}", vd.m_nTargetID, vd.m_nPort, vd.m_nStatus);
                foreach (PhysicalDiskInfo pd in group.m_lstPhysicalDisk)
                    Console.WriteLine("     Physical disk slot {0} state {1}", pd.m_nSlotNumber, pd.m_nStatus);
            }
            // Leaves time for a pass timed about one second after the start to run and print its
            // events before step 4; the tests wait for that pass's RAID_STATUS_INFO and RAID_ERROR
            // events.
            Thread.Sleep(1200);

            Console.WriteLine("4. REQ_GET_MONITORING_SERVER_INFO");
            RequestObj monReq = new RequestObj { m_nCommand = REQ_TYPE.REQ_GET_MONITORING_SERVER_INFO, ManType = MAN_TYPE.SYSTEM };
            Console.WriteLine("   Request: {0}", manager.Request(monReq));
            foreach (MonitoringServerInfo server in monReq.m_lstData)
            {
                // Memory figures are in MB.
                Console.WriteLine("   Server CPU {0}% memory {1} of {2} MB", server.m_nCPU, server.m_nMemory, server.m_nTotalMemory);
                foreach (MonitoringAppInfo app in server.m_lstAppInfo)
                    Console.WriteLine("   App {0} CPU {1}% virtual {2} MB private {3} MB", app.m_strName, app.m_nCPU, app.m_nVirtualBytes, app.m_nWorkingSetPrivate);
                foreach (MonitoringDiskInfo disk in server.m_lstDiskInfo)
                    Console.WriteLine("   Disk {0} bytes/read {1} bytes/write {2} queue {3}/{4} sec {5}/{6} space {7}/{8} MB", disk.m_strName, disk.m_nAvgDiskBytesRead, disk.m_nAvgDiskBytesWrite,
                        disk.m_nAvgDiskReadQueueLength, disk.m_nAvgDiskWriteQueueLength, disk.m_nAvgDiskSecRead, disk.m_nAvgDiskSecWrite, disk.m_nFreeSpace, disk.m_nTotalSpace);
                foreach (MonitoringNicInfo nic in server.m_lstNicInfo)
                    Console.WriteLine("   NIC {0} max {1} sent {2} received {3}", nic.m_strName, nic.m_nMaxSpeed, nic.m_nBytesSent, nic.m_nBytesReceived);
            }

            Console.WriteLine("5. AcceptInput");
            RequestObj input = new RequestObj { m_nCommand = REQ_TYPE.REQ_GET_RAID_INFO, ManType = MAN_TYPE.SYSTEM };
            // AcceptInput runs before m_lstData.Count is read, because arguments are evaluated
            // left to right, so the count covers the groups it just filled in.
            Console.WriteLine("   SYSTEM input: {0}, {1} groups", manager.AcceptInput(input), input.m_lstData.Count);
            // An END input is not served: the tests expect -1 and an empty m_lstData.
            Console.WriteLine("   END input: {0}", manager.AcceptInput(new RequestObj { ManType = MAN_TYPE.END }));

            Console.WriteLine("6. A SCSI disk with E: is added; driveChangeEvent");
            // The partition's Drive names the disk's DeviceID, and the logical disk's Partition
            // names the partition's DeviceID. These are the links that GetRelated follows from a
            // SCSI disk down to E:. The tests expect DISK_ADDED with param 16, E's bit.
            File.AppendAllText("wmi.txt", "Win32_DiskDrive DeviceID=\\\\.\\PHYSICALDRIVE3 InterfaceType=SCSI SCSIBus=0 SCSIPort=3 SCSITargetId=0\n" +
                "Win32_DiskPartition DeviceID=Disk#3,Partition#0 Drive=\\\\.\\PHYSICALDRIVE3\n" +
                "Win32_LogicalDisk DeviceID=E: Name=E: DriveType=3 Partition=Disk#3,Partition#0\n");
            manager.driveChangeEvent();
            Console.WriteLine("   Fixed drive F: arrives; WM_DEVICECHANGE to the window");
            // Written before the message so that F: reads as DriveType 3, a fixed drive; in the
            // tests a drive of type 2 raises no event.
            File.AppendAllText("wmi.txt", "Win32_LogicalDisk DeviceID=F: Name=F: DriveType=3\n");
            // 32 is F's bit in the unit mask, so DISK_ADDED param[32] should follow.
            DeliverVolumeArrival((int)DRIVE_INDEX.F);

            Console.WriteLine("7. IOBandwidth");
            IOBandwidth bandwidth = new IOBandwidth();
            Console.WriteLine("   GetWriteAverageInfo(\"D:\"): {0}", bandwidth.GetWriteAverageInfo("D:"));
            Console.WriteLine("   IsEnableWarningWriteBandwidthExceed(\"D:\"): {0}", bandwidth.IsEnableWarningWriteBandwidthExceed("D:"));

            Console.WriteLine("8. StopService: {0}", manager.StopService());
        }

        /// <summary>
        /// Calls the window's WndProc as the OS would, with a DEV_BROADCAST_VOLUME in lParam.
        /// </summary>
        private static void DeliverVolumeArrival(int unitMask)
        {
            // Single throws unless exactly one open form has that type name, so the manager must
            // already have created its window.
            Form window = Application.OpenForms.Cast<Form>().Single(x => x.GetType().Name == "WMManager");
            // Device type 2 marks a volume broadcast, the kind whose unit mask the handler reads.
            // dbcv_size holds the structure's marshalled size.
            DEV_BROADCAST_VOLUME volume = new DEV_BROADCAST_VOLUME { dbcv_size = Marshal.SizeOf(typeof(DEV_BROADCAST_VOLUME)), dbcv_devicetype = 2, dbcv_unitmask = unitMask };
            // lParam must point to unmanaged memory holding the structure, as it does for a
            // broadcast from the OS.
            IntPtr lParam = Marshal.AllocHGlobal(volume.dbcv_size);
            // false because the new block holds no earlier structure to release.
            Marshal.StructureToPtr(volume, lParam, false);
            Message msg = Message.Create(window.Handle, (int)WM.DEVICECHANGE, (IntPtr)DBT.DBT_DEVICEARRIVAL, lParam);
            // WndProc is protected, so it is reached through reflection; Invoke dispatches
            // virtually, so the WMManager window's override handles the message.
            typeof(Form).GetMethod("WndProc", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(window, new object[] { msg });
            // Freed only after WndProc returns, because the handler reads the structure during the
            // call.
            Marshal.FreeHGlobal(lParam);
        }
    }
}
