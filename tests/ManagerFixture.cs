/*
 * Lays down the inputs a HealthChkManager reads (WMI text, two MegaCli logs and Windows counter
 * values), sends Console output to a synchronized in-memory writer, and only then gets the manager
 * through GetInstance. The order matters: inputs and the redirect must exist before the manager
 * starts, or startup output is lost. Tests then read the printed lines with Events, or poll with
 * WaitForEvent, passing the count of lines seen before their action.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;

using DllHealthChkMan;
using Stubs;

namespace DllHealthChkMan.Tests
{
    /// <summary>
    /// Lays out the machine that the manager reads at its start - WMI objects, MegaCli's saved
    /// output and the Windows counters - then starts it once, as the master system manager does,
    /// keeping what MstrSysManager prints.
    /// </summary>
    public sealed class ManagerFixture
    {
        /// <summary>
        /// One WMI object per line. Each partition's Drive matches a DiskDrive DeviceID and each
        /// logical disk's Partition matches a partition DeviceID, so C: sits on IDE disk 0 and D:
        /// on SCSI disk 1.
        /// </summary>
        public const string Wmi =
            "Win32_PhysicalMemoryArray MaxCapacity=67108864\n" +
            "Win32_PhysicalMemory Tag=PhysicalMemory0 Capacity=8589934592\n" +
            "Win32_PhysicalMemory Tag=PhysicalMemory1 Capacity=8589934592\n" +
            "Win32_DiskDrive DeviceID=PHYSICALDRIVE0 InterfaceType=IDE\n" +
            "Win32_DiskPartition DeviceID=Disk#0,Partition#0 Drive=PHYSICALDRIVE0\n" +
            "Win32_LogicalDisk DeviceID=C: Name=C: DriveType=3 Partition=Disk#0,Partition#0\n" +
            "Win32_DiskDrive DeviceID=PHYSICALDRIVE1 InterfaceType=SCSI SCSIBus=0 SCSIPort=2 SCSITargetId=0\n" +
            "Win32_DiskPartition DeviceID=Disk#1,Partition#0 Drive=PHYSICALDRIVE1\n" +
            "Win32_LogicalDisk DeviceID=D: Name=D: DriveType=3 Partition=Disk#1,Partition#0\n";

        /// <summary>
        /// Two disk groups: group 0's virtual drive is Degraded with slot 1 in Rebuild, and group
        /// 1's is Optimal with every disk online.
        /// </summary>
        public const string CfgDsply =
            "Adapter: 0\nProduct Name: Intel(R) RAID Controller RS3DC080\nNumber of DISK GROUPS: 2\n\n" +
            "DISK GROUP: 0\nNumber of PDs: 2\nVirtual Drive Information:\nVirtual Drive: 0 (Target Id: 0)\n" +
            "RAID Level          : Primary-1, Secondary-0, RAID Level Qualifier-0\nState               : Degraded\n" +
            "Physical Disk Information:\nPhysical Disk: 0\nEnclosure Device ID: 252\nSlot Number: 0\nFirmware state: Online, Spun Up\n" +
            "Physical Disk: 1\nEnclosure Device ID: 252\nSlot Number: 1\nFirmware state: Rebuild\n\n" +
            "DISK GROUP: 1\nNumber of PDs: 2\nVirtual Drive Information:\nVirtual Drive: 1 (Target Id: 1)\n" +
            "RAID Level          : Primary-1, Secondary-0, RAID Level Qualifier-0\nState               : Optimal\n" +
            "Physical Disk Information:\nPhysical Disk: 2\nEnclosure Device ID: 252\nSlot Number: 2\nFirmware state: Online, Spun Up\n" +
            "Physical Disk: 3\nEnclosure Device ID: 252\nSlot Number: 3\nFirmware state: Online, Spun Up\n\nExit Code: 0x00\n";

        /// <summary>
        /// Slots 0 and 2 are always Online and both virtual drive states are fixed, so only slots 1
        /// and 3 vary. ShowSummary("Rebuild") gives slot 1 Rebuild and slot 3 Online, which is what
        /// the constructor writes.
        /// </summary>
        public static string ShowSummary(string slot1State, string slot3State = "Online")
        {
            return "Hardware\n        Controller\n                 ProductName       : Intel(R) RAID Controller RS3DC080(Bus 2, Dev 0)\n" +
                "                 Status            : Optimal\n        PD\n" +
                Disk(0, "Online") + Disk(1, slot1State) + Disk(2, "Online") + Disk(3, slot3State) +
                "Storage\n       Virtual Drives\n" +
                "                Virtual drive      : Target Id 0 ,VD name\n                State              : Degraded\n" +
                "                Virtual drive      : Target Id 1 ,VD name\n                State              : Optimal\n\nExit Code: 0x00\n";
        }

        private static string Disk(int slot, string state)
        {
            // Each disk block ends in a blank line, with the slot number in {0} and the state in
            // {1}.
            return string.Format("                Connector          : Port 0 - 3<Internal>: Slot {0}\n" +
                "                State              : {1}\n                Power State        : Active\n\n", slot, state);
        }

        /// <summary>
        /// The six LogicalDisk values published for every fixed disk.
        /// </summary>
        public static readonly long[] DiskCounters = { 65536, 131072, 2, 3, 4, 5 };

        public const long AvailableMBytes = 4096;

        /// <summary>
        /// Holds every character written to Console after the redirect; it is read only under
        /// m_SyncOutput's lock.
        /// </summary>
        private readonly StringWriter m_Output = new StringWriter();
        private readonly TextWriter m_SyncOutput;

        public HealthChkManager Manager { get; private set; }

        public ManagerFixture()
        {
            File.WriteAllText("wmi.txt", Wmi);
            File.WriteAllText("cfgdsply.log", CfgDsply);
            File.WriteAllText("showSummary.log", ShowSummary("Rebuild"));
            WindowsPerformanceCounters.PublishAvailableMBytes(AvailableMBytes);
            WindowsPerformanceCounters.PublishLogicalDisk("C:", DiskCounters);
            WindowsPerformanceCounters.PublishLogicalDisk("D:", DiskCounters);
            // Console may be written from other threads, so it gets the wrapper rather than the
            // raw StringWriter.
            m_SyncOutput = TextWriter.Synchronized(m_Output);
            Console.SetOut(m_SyncOutput);

            Manager = HealthChkManager.GetInstance();
        }

        /// <summary>
        /// The lines that MstrSysManager has printed so far.
        /// </summary>
        public string[] Events()
        {
            // The synchronized writer locks itself around each write.
            lock (m_SyncOutput)
            {
                // Empty entries are dropped, so indexes count only non-blank lines. Lines written
                // with WriteLine on Windows keep a trailing '\r', which Contains ignores.
                return m_Output.ToString().Split(new char[] { '\n' }, StringSplitOptions.RemoveEmptyEntries);
            }
        }

        /// <summary>
        /// Waits up to the given time for a line printed after the first 'from' lines to hold the
        /// text.
        /// </summary>
        public bool WaitForEvent(int from, string text, int timeoutMs)
        {
            Stopwatch watch = Stopwatch.StartNew();
            // A timeout of zero or less returns false without checking. Otherwise it checks about
            // every 100 ms, so a match can be seen up to that late.
            while (watch.ElapsedMilliseconds < timeoutMs)
            {
                // With from = 5, only the sixth printed line onward is searched, so lines printed
                // before the test's action can't match.
                if (Events().Skip(from).Any(x => x.Contains(text)))
                    return true;
                Thread.Sleep(100);
            }
            return false;
        }
    }
}
