/*
 * Tests the health-check manager through one shared ManagerFixture, whose manager, baseline file
 * contents and recorded event lines every test uses. Tests that change cfgdsply.log,
 * showSummary.log, wmi.txt or MSInfo.ini write the baseline back in a finally block, so a failed
 * assertion still leaves the next test the same inputs. Event tests count the events recorded
 * before acting and look only at later ones, because the manager's RAID poll keeps adding events
 * in the background. Window messages are delivered by calling WndProc through reflection with a
 * DEV_BROADCAST_VOLUME in lParam.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.NetworkInformation;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Windows.Forms;

using CommonLib;
using CommonLib.Control;
using DllHealthChkMan.Contents.IOBandwidth;
using DllHealthChkMan.Contents.WM;
using Xunit;

namespace DllHealthChkMan.Tests
{
    /// <summary>
    /// xUnit creates one ManagerFixture for the whole class and hands it to every test instance, so
    /// the manager and its background polling outlive any single test.
    /// </summary>
    public class HealthChkManagerTests : IClassFixture<ManagerFixture>
    {
        private readonly ManagerFixture m_Fixture;

        public HealthChkManagerTests(ManagerFixture fixture)
        {
            m_Fixture = fixture;
        }

        /// <summary>
        /// Asserts the 0 result code, then returns the object that Request filled in place.
        /// </summary>
        private RequestObj Request(REQ_TYPE command)
        {
            RequestObj reqObj = new RequestObj { m_nCommand = command, ManType = MAN_TYPE.SYSTEM };
            Assert.Equal(0, m_Fixture.Manager.Request(reqObj));
            return reqObj;
        }

        [Fact]
        public void ManagerStartsAndStops()
        {
            Assert.NotNull(m_Fixture.Manager);
            // Starting and stopping both return 0, RET_SUCCESS.
            Assert.Equal(0, m_Fixture.Manager.StartService());
            Assert.Equal(0, m_Fixture.Manager.StopService());
        }

        [Fact]
        public void RaidInfoIsParsedFromMegaCliOutput()
        {
            RaidDriveGroupInfo[] groups = Request(REQ_TYPE.REQ_GET_RAID_INFO).m_lstData.Cast<RaidDriveGroupInfo>().ToArray();

            // The baseline log holds two drive groups, indexed 0 and 1.
            Assert.Equal(new[] { 0, 1 }, groups.Select(x => x.m_nIndex));
            // Group 0's single virtual disk, target 0 on port 2, is degraded, matching its
            // rebuilding disk in slot 1. Group 1's disks in slots 2 and 3 are both online, and it
            // is optimal.
            Assert.Equal(new[] { Tuple.Create(0, INTEL_RAID_VIRTUAL_STATUS._DEGRADED, 2u) }, VirtualDisks(groups[0]));
            Assert.Equal(new[] { Tuple.Create(1, INTEL_RAID_VIRTUAL_STATUS._OPTIMAL, 2u) }, VirtualDisks(groups[1]));
            Assert.Equal(new[] { Tuple.Create(0, INTEL_RAID_PHYSICAL_STATUS._ONLINE), Tuple.Create(1, INTEL_RAID_PHYSICAL_STATUS._REBUILD) }, PhysicalDisks(groups[0]));
            Assert.Equal(new[] { Tuple.Create(2, INTEL_RAID_PHYSICAL_STATUS._ONLINE), Tuple.Create(3, INTEL_RAID_PHYSICAL_STATUS._ONLINE) }, PhysicalDisks(groups[1]));

            // A second enclosure whose slots are numbered like the first one's.
            File.WriteAllText("cfgdsply.log", ManagerFixture.CfgDsply.Replace("Enclosure Device ID: 252\nSlot Number: 2", "Enclosure Device ID: 253\nSlot Number: 0")
                .Replace("Enclosure Device ID: 252\nSlot Number: 3", "Enclosure Device ID: 253\nSlot Number: 1"));
            try
            {
                groups = Request(REQ_TYPE.REQ_GET_RAID_INFO).m_lstData.Cast<RaidDriveGroupInfo>().ToArray();
                // Slot numbers are kept as the log gives them for each enclosure, so both groups
                // read 0 and 1 rather than being merged or renumbered.
                Assert.Equal(new[] { new[] { 0, 1 }, new[] { 0, 1 } }, groups.Select(x => x.m_lstPhysicalDisk.Select(y => y.m_nSlotNumber)));
            }
            finally
            {
                File.WriteAllText("cfgdsply.log", ManagerFixture.CfgDsply);
            }
        }

        /// <summary>
        /// Tuples compare by value, so Assert.Equal can compare whole arrays of disk fields.
        /// </summary>
        private static Tuple<int, INTEL_RAID_VIRTUAL_STATUS, uint>[] VirtualDisks(RaidDriveGroupInfo group)
        {
            return group.m_lstVirtualDisk.Select(x => Tuple.Create(x.m_nTargetID, x.m_nStatus, x.m_nPort)).ToArray();
        }

        private static Tuple<int, INTEL_RAID_PHYSICAL_STATUS>[] PhysicalDisks(RaidDriveGroupInfo group)
        {
            return group.m_lstPhysicalDisk.Select(x => Tuple.Create(x.m_nSlotNumber, x.m_nStatus)).ToArray();
        }

        [Fact]
        public void RaidInfoWithoutSuccessExitCodeHasNoGroups()
        {
            // Only the exit code changes; Request still returns 0 but gives back no group.
            File.WriteAllText("cfgdsply.log", ManagerFixture.CfgDsply.Replace("Exit Code: 0x00", "Exit Code: 0x01"));
            try
            {
                Assert.Empty(Request(REQ_TYPE.REQ_GET_RAID_INFO).m_lstData);
            }
            finally
            {
                File.WriteAllText("cfgdsply.log", ManagerFixture.CfgDsply);
            }
        }

        [Fact]
        public void RaidPollReportsStatusErrorAndFailedRebuild()
        {
            // The first pass, a second after the start, finds a disk rebuilding: not online.
            Assert.True(m_Fixture.WaitForEvent(0, "RAID_STATUS_INFO param[0] data[2]", 5000));
            // The same pass also raises RAID_ERROR, again with param 0 and two data items.
            Assert.True(m_Fixture.WaitForEvent(0, "RAID_ERROR param[0] data[2]", 5000));

            // Counting first makes WaitForEvent match only events raised after the change; 12 s
            // leaves room for a later poll pass.
            int from = m_Fixture.Events().Length;
            // The summary now reads Failed where the baseline reads Rebuild.
            File.WriteAllText("showSummary.log", ManagerFixture.ShowSummary("Failed"));
            try
            {
                Assert.True(m_Fixture.WaitForEvent(from, "RAID_REBUILD_FAILED", 12000));

                // Group 0 gains a disk while a disk of group 1 goes offline.
                from = m_Fixture.Events().Length;
                File.WriteAllText("cfgdsply.log", ManagerFixture.CfgDsply.Replace("\n\nDISK GROUP: 1", "Physical Disk: 4\nSlot Number: 4\n\nDISK GROUP: 1"));
                File.WriteAllText("showSummary.log", ManagerFixture.ShowSummary("Failed", "Offline"));
                // The changed groups and states yield another RAID_ERROR.
                Assert.True(m_Fixture.WaitForEvent(from, "RAID_ERROR", 12000));
            }
            finally
            {
                File.WriteAllText("cfgdsply.log", ManagerFixture.CfgDsply);
                // Back to Rebuild, the state the first pass found.
                File.WriteAllText("showSummary.log", ManagerFixture.ShowSummary("Rebuild"));
            }
        }

        [Fact]
        public void MonitoringServerInfoHoldsServerDiskAndNicFigures()
        {
            // Started again because other tests stop the shared manager.
            m_Fixture.Manager.StartService();
            try
            {
                // Two seconds let the service take its samples before the request.
                System.Threading.Thread.Sleep(2000);
                MonitoringServerInfo info = (MonitoringServerInfo)Request(REQ_TYPE.REQ_GET_MONITORING_SERVER_INFO).m_lstData.Single();

                Assert.Equal(16384u, info.m_nTotalMemory);
                // Used memory is the total less the fixture's Available MBytes, both in MB.
                Assert.Equal(16384u - ManagerFixture.AvailableMBytes, info.m_nMemory);
                // Only the current process is listed as an app.
                Assert.Equal(Process.GetCurrentProcess().ProcessName, info.m_lstAppInfo.Single().m_strName);
                // Disk names carry no colon.
                Assert.Equal(new[] { "C", "D" }, info.m_lstDiskInfo.Select(x => x.m_strName));
                foreach (MonitoringDiskInfo disk in info.m_lstDiskInfo)
                {
                    // Every disk carries the same six fixture values, in LogicalDiskCounters
                    // order, converted to float.
                    Assert.Equal(ManagerFixture.DiskCounters.Select(x => (float)x), new[] { disk.m_nAvgDiskBytesRead, disk.m_nAvgDiskBytesWrite,
                        disk.m_nAvgDiskReadQueueLength, disk.m_nAvgDiskWriteQueueLength, disk.m_nAvgDiskSecRead, disk.m_nAvgDiskSecWrite });
                }
                // One entry per interface that is up and not loopback, so the expected count
                // depends on the host.
                Assert.Equal(NetworkInterface.GetAllNetworkInterfaces().Count(x => x.OperationalStatus == OperationalStatus.Up
                    && x.NetworkInterfaceType != NetworkInterfaceType.Loopback), info.m_lstNicInfo.Count);
            }
            finally
            {
                // Stopped in finally so that a failed assertion does not leave the service
                // running.
                m_Fixture.Manager.StopService();
            }
        }

        [Fact]
        public void AcceptInputServesSystemRequestsOnly()
        {
            RequestObj reqObj = new RequestObj { m_nCommand = REQ_TYPE.REQ_GET_RAID_INFO, ManType = MAN_TYPE.SYSTEM };
            // A SYSTEM input is served as a RAID request: result 0 and the two baseline groups.
            Assert.Equal(0, m_Fixture.Manager.AcceptInput(reqObj));
            Assert.Equal(2, reqObj.m_lstData.Count);

            RequestObj otherObj = new RequestObj { m_nCommand = REQ_TYPE.REQ_GET_RAID_INFO, ManType = MAN_TYPE.END };
            // An END input gets -1 and an untouched m_lstData, though its command is the same.
            Assert.Equal(-1, m_Fixture.Manager.AcceptInput(otherObj));
            Assert.Empty(otherObj.m_lstData);
        }

        /// <summary>
        /// Keeps only DISK_ADDED and DISK_REMOVED lines, dropping RAID events the poll may raise
        /// meanwhile.
        /// </summary>
        private string[] DiskEventsAfter(int from)
        {
            return m_Fixture.Events().Skip(from).Where(x => x.Contains("DISK_")).ToArray();
        }

        [Fact]
        public void DriveChangeEventReportsScsiDrivesAddedAndRemoved()
        {
            // The partition's Drive names the disk's DeviceID, and the logical disk's Partition
            // names the partition's DeviceID, so the WMI links reach E: from a SCSI disk.
            const string scsiDriveE =
                "Win32_DiskDrive DeviceID=PHYSICALDRIVE2 InterfaceType=SCSI SCSIBus=0 SCSIPort=2 SCSITargetId=1\n" +
                "Win32_DiskPartition DeviceID=Disk#2,Partition#0 Drive=PHYSICALDRIVE2\n" +
                "Win32_LogicalDisk DeviceID=E: Name=E: DriveType=3 Partition=Disk#2,Partition#0\n";
            int from = m_Fixture.Events().Length;

            // E: appears, giving DISK_ADDED with param 16, E's bit (1 << 4).
            File.WriteAllText("wmi.txt", ManagerFixture.Wmi + scsiDriveE);
            m_Fixture.Manager.driveChangeEvent();
            // E: is gone again, giving DISK_REMOVED.
            File.WriteAllText("wmi.txt", ManagerFixture.Wmi);
            m_Fixture.Manager.driveChangeEvent();
            // A call with nothing changed raises no event; the assertion allows exactly two.
            m_Fixture.Manager.driveChangeEvent();

            Assert.Equal(new[] { "MstrSysManager::OnEvent DISK_ADDED param[16] data[0]", "MstrSysManager::OnEvent DISK_REMOVED param[16] data[0]" }, DiskEventsAfter(from));
        }

        [Fact]
        public void DeviceMessagesReportANewFixedDriveOnce()
        {
            Form window = Application.OpenForms.Cast<Form>().Single(x => x.GetType().Name == "WMManager");
            // Builds the broadcast the OS would send. The buffer is freed only after WndProc
            // returns, because the handler reads it during the call.
            Action<DBT, int, int> deliverDevice = (dbt, deviceType, unitMask) =>
            {
                DEV_BROADCAST_VOLUME volume = new DEV_BROADCAST_VOLUME { dbcv_size = Marshal.SizeOf(typeof(DEV_BROADCAST_VOLUME)), dbcv_devicetype = deviceType, dbcv_unitmask = unitMask };
                IntPtr lParam = Marshal.AllocHGlobal(volume.dbcv_size);
                Marshal.StructureToPtr(volume, lParam, false);
                typeof(Form).GetMethod("WndProc", BindingFlags.Instance | BindingFlags.NonPublic)
                    .Invoke(window, new object[] { Message.Create(window.Handle, (int)WM.DEVICECHANGE, (IntPtr)dbt, lParam) });
                Marshal.FreeHGlobal(lParam);
            };
            // Device type 2 marks a volume broadcast.
            Action<DBT, int> deliver = (dbt, unitMask) => deliverDevice(dbt, 2, unitMask);
            int from = m_Fixture.Events().Length;

            // F: is fixed (type 3) and G: is removable (type 2). Both lines are written before the
            // messages so that the drive lookups find them.
            File.WriteAllText("wmi.txt", ManagerFixture.Wmi + "Win32_LogicalDisk DeviceID=F: Name=F: DriveType=3\n" +
                "Win32_LogicalDisk DeviceID=G: Name=G: DriveType=2\n");
            try
            {
                // 1 << 5 is F's bit. The repeated arrival on the next line must not raise a second
                // DISK_ADDED.
                deliver(DBT.DBT_DEVICEARRIVAL, 1 << 5);
                deliver(DBT.DBT_DEVICEARRIVAL, 1 << 5);
                // Removal raises DISK_REMOVED with param 32.
                deliver(DBT.DBT_DEVICEREMOVECOMPLETE, 1 << 5);
                // A removable drive is no local disk, and a drive never added is not removed.
                deliver(DBT.DBT_DEVICEARRIVAL, 1 << 6);
                deliver(DBT.DBT_DEVICEREMOVECOMPLETE, 1 << 6);
                // A port's broadcast has no unit mask, whatever its bytes there read as.
                deliverDevice(DBT.DBT_DEVICEREMOVECOMPLETE, 3, 1 << 3);
            }
            finally
            {
                File.WriteAllText("wmi.txt", ManagerFixture.Wmi);
            }

            // Of the six messages, only the first F: arrival and the F: removal raise events, both
            // with param 32.
            Assert.Equal(new[] { "MstrSysManager::OnEvent DISK_ADDED param[32] data[0]", "MstrSysManager::OnEvent DISK_REMOVED param[32] data[0]" }, DiskEventsAfter(from));
        }

        /// <summary>
        /// Creates the PhysicalDisk category with its single counter when it is absent, then opens
        /// the writable instance "0 C:", a disk number followed by a drive.
        /// </summary>
        private static PerformanceCounter PhysicalDiskWriter()
        {
            if (!PerformanceCounterCategory.Exists("PhysicalDisk"))
            {
                CounterCreationDataCollection creationData = new CounterCreationDataCollection();
                creationData.Add(new CounterCreationData("Disk Write Bytes/sec", "", PerformanceCounterType.NumberOfItems64));
                PerformanceCounterCategory.Create("PhysicalDisk", "", PerformanceCounterCategoryType.MultiInstance, creationData);
            }
            return new PerformanceCounter("PhysicalDisk", "Disk Write Bytes/sec", "0 C:", false);
        }

        [Fact]
        public void BandwidthSettingsThatAreNoNumbersFallBackToDefaults()
        {
            // 500 bytes/sec is in place before the IOBandwidth exists.
            PhysicalDiskWriter().RawValue = 500;
            // HealthCheckInterval is not a number, so a default must take its place.
            File.WriteAllText("MSInfo.ini", "[Common]\nHealthCheckInterval=one\n");
            IOBandwidth bandwidth;
            try
            {
                bandwidth = new IOBandwidth();
            }
            finally
            {
                // Deleted right after construction, so the test relies on the constructor reading
                // the settings.
                File.Delete("MSInfo.ini");
            }

            // 2.5 s lets sampling run at the default interval, after which disk index 0 must
            // average 500.
            System.Threading.Thread.Sleep(2500);
            Assert.Equal(500, bandwidth.GetWriteAverageInfo(0));
        }

        [Fact]
        public void BandwidthSamplerAveragesTheLastCycle()
        {
            PerformanceCounter writer = PhysicalDiskWriter();
            // With 2 as the second argument, the expected average is over the last two samples.
            PDriveBandwidthInfo info = new PDriveBandwidthInfo("0 C:", 2);

            // "0 C:" yields the drive name C:, the part after the disk number.
            Assert.Equal("C:", info.GetDriveName());
            foreach (long sample in new long[] { 1000, 200, 400 })
            {
                // Each UpdateInfo takes one sample of the counter's current raw value.
                writer.RawValue = sample;
                Assert.Equal(RET_TYPE.RET_SUCCESS, info.UpdateInfo());
            }
            // The 1000 has dropped out, leaving (200 + 400) / 2 = 300.
            Assert.Equal(300, info.GetWriteAverage());
        }
    }
}
