// Stand-in for the recorder's CommonLib.Control: its debug log and the data objects that carry
// RAID and monitoring figures to the master system manager. Only the members this manager uses.
using System.Collections.Generic;
using System.Diagnostics;

namespace CommonLib.Control
{
    /// <summary>
    /// Writes through System.Diagnostics.Trace, which on Windows is OutputDebugString itself; it is
    /// silent unless a listener is set (MONO_TRACE_LISTENER=Console.Error under Mono).
    /// </summary>
    public static class NVRUtil
    {
        public enum LogLevel
        {
            CRITICAL,
            ERROR
        }

        public static void OutputDebugString(string strMessage)
        {
            Trace.WriteLine(strMessage);
        }

        public static void OutputDebugString(LogLevel level, object sender, string strMessage)
        {
            Trace.WriteLine(string.Format("[{0}] {1}", level, strMessage));
        }

        /// <summary>
        /// Levels used by the callers: 2 INFO, 3 DEBUG, 4 NORMAL.
        /// </summary>
        public static void OutputDebugString(int level, object sender, string strMessage)
        {
            Trace.WriteLine(string.Format("[{0}] {1}", level, strMessage));
        }
    }

    public class RaidDriveGroupInfo : BaseObj
    {
        public RAID_CONTROLLER_VENDOR m_nDeviceVendor;
        public int m_nIndex;
        public List<VirtualDiskInfo> m_lstVirtualDisk = new List<VirtualDiskInfo>();
        public List<PhysicalDiskInfo> m_lstPhysicalDisk = new List<PhysicalDiskInfo>();
    }

    public class VirtualDiskInfo
    {
        public string m_strName;
        public int m_nTargetID;
        public uint m_nPort;
        public INTEL_RAID_VIRTUAL_STATUS m_nStatus;
        public ulong m_nTotalSpace;
        public ulong m_nUsedSpace;
        public ulong m_nFreeSpace;
        public int m_nUsedRatio;
    }

    public class PhysicalDiskInfo
    {
        public int m_nSlotNumber;
        public INTEL_RAID_PHYSICAL_STATUS m_nStatus;
    }

    public class MonitoringServerInfo : BaseObj
    {
        public uint m_nCPU;
        public uint m_nMemory;
        public uint m_nTotalMemory;
        public List<MonitoringAppInfo> m_lstAppInfo = new List<MonitoringAppInfo>();
        public List<MonitoringDiskInfo> m_lstDiskInfo = new List<MonitoringDiskInfo>();
        public List<MonitoringNicInfo> m_lstNicInfo = new List<MonitoringNicInfo>();
    }

    public class MonitoringAppInfo
    {
        public string m_strName;
        public uint m_nCPU;
        public uint m_nVirtualBytes;
        public uint m_nWorkingSetPrivate;
    }

    /// <summary>
    /// Counter values as read; spaces in MB.
    /// </summary>
    public class MonitoringDiskInfo
    {
        public string m_strName;
        public float m_nAvgDiskBytesRead;
        public float m_nAvgDiskBytesWrite;
        public float m_nAvgDiskReadQueueLength;
        public float m_nAvgDiskWriteQueueLength;
        public float m_nAvgDiskSecRead;
        public float m_nAvgDiskSecWrite;
        public long m_nTotalSpace;
        public long m_nFreeSpace;
    }

    public class MonitoringNicInfo
    {
        public string m_strName;
        public double m_nMaxSpeed;
        public float m_nBytesSent;
        public float m_nBytesReceived;
    }
}
