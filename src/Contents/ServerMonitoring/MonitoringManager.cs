/*
 * Samples Windows performance counters for the machine, the current process, each fixed logical
 * disk and each non-loopback network adapter that is up, and publishes the figures as one snapshot
 * per timer tick. The manager builds one PerformanceMonitor subclass per target at construction.
 * Each monitor is tagged with a PERFORMANCE_MONITOR_TYPE, and the timer callback switches on that
 * tag to cast the monitor and call its Update. Results are gathered into a fresh
 * MonitoringServerInfo, which replaces the stored one only after every monitor has run.
 * StartService and StopService only arm and disarm the timer.
 */
using System;
using System.Diagnostics;
using System.Management;
using System.Collections.Generic;
using System.Linq;
using System.Net.NetworkInformation;
using System.Threading;

using CommonLib.Control;

using LOG = CommonLib.Control.NVRUtil;

namespace DllHealthChkMan.Contents.ServerMonitoring
{
    /// <summary>
    /// Tag set by each monitor's constructor through SetType; UpdateTimer_Elapsed relies on it
    /// matching the concrete class when it casts.
    /// </summary>
    public enum PERFORMANCE_MONITOR_TYPE
    {
        SERVER,
        APP,
        DISK,
        NIC
    }

    /// <summary>
    /// Watches the server, the host's own process, each fixed disk and each NIC that is up, and
    /// once a second while started gathers their figures into a new MonitoringServerInfo.
    /// </summary>
    public class MonitoringManager
    {
        /// <summary>
        /// Milliseconds, used by StartService as both the first delay and the period.
        /// </summary>
        private const int UPDATE_INTERVAL = 1000;

        private List<PerformanceMonitor> m_lstMonitor;
        private System.Threading.Timer m_UpdateTimer;
        /// <summary>
        /// Null until the first tick after StartService; each tick swaps in a whole new object
        /// rather than editing this one.
        /// </summary>
        private MonitoringServerInfo m_CurrentServerInfo;

        public MonitoringManager()
        {
            m_lstMonitor = new List<PerformanceMonitor>();
            m_lstMonitor.Add(new ServerPerformanceMonitor());
            // Windows names a Process counter instance after the process name without ".exe".
            m_lstMonitor.Add(new AppPerformanceMonitor(Process.GetCurrentProcess().ProcessName));

            // A WMI failure stops adding disk monitors, but the NIC monitors and the timer below
            // are still set up.
            try
            {
                // Win32_LogicalDisk names look like "C:", which is also the LogicalDisk counter
                // instance name each DiskPerformanceMonitor opens.
                ManagementObjectSearcher mos = new ManagementObjectSearcher(string.Format("SELECT Name FROM Win32_LogicalDisk WHERE DriveType = {0}", (int)CommonLib.DRIVE_TYPE.Fixed));

                foreach (ManagementObject mo in mos.Get())
                {
                    m_lstMonitor.Add(new DiskPerformanceMonitor((string)mo["Name"]));
                }
            }
            catch (Exception ex)
            {
                LOG.OutputDebugString(LOG.LogLevel.ERROR, this, string.Format("### DllHealthChkMan:: MonitoringManager() Error - {0}", ex.ToString()));
            }

            // Adapters are enumerated once here; one that comes up later is not monitored by this
            // manager.
            foreach (NICInfo nicInfo in GetNICInfo())
            {
                m_lstMonitor.Add(new NicPerformanceMonitor(nicInfo.strNICInstanceName, nicInfo.nMaxSpeed));
            }

            // Built with no due time or period, so the callback does not run until StartService
            // calls Change.
            m_UpdateTimer = new System.Threading.Timer(UpdateTimer_Elapsed);
        }

        /// <summary>
        /// Each NIC that is up and not loopback, under its Network Interface instance name: the
        /// description with ( ) # / \ replaced by [ ] _ _ _, as Windows names them.
        /// </summary>
        private List<NICInfo> GetNICInfo()
        {
            List<NICInfo> lstNICInfo = new List<NICInfo>();

            foreach (NetworkInterface nic in NetworkInterface.GetAllNetworkInterfaces())
            {
                if (nic.OperationalStatus != OperationalStatus.Up || nic.NetworkInterfaceType == NetworkInterfaceType.Loopback)
                    continue;

                NICInfo nicInfo = new NICInfo();
                // For example, "Adapter(1) #2" becomes "Adapter[1] _2".
                nicInfo.strNICInstanceName = nic.Description.Replace('(', '[').Replace(')', ']').Replace('#', '_').Replace('/', '_').Replace('\\', '_');
                // NetworkInterface.Speed is in bits per second, while the NIC counters report
                // bytes per second.
                nicInfo.nMaxSpeed = nic.Speed;
                lstNICInfo.Add(nicInfo);
            }

            return lstNICInfo;
        }

        /// <summary>
        /// System.Threading.Timer calls this on a thread-pool thread; a tick that runs longer than
        /// UPDATE_INTERVAL can overlap the next.
        /// </summary>
        private void UpdateTimer_Elapsed(Object sender)
        {
            MonitoringServerInfo serverInfo = new MonitoringServerInfo();

            foreach (PerformanceMonitor monitor in m_lstMonitor)
            {
                // Each case casts to the class that matches the tag and passes a new info object
                // by ref for Update to fill. APP, DISK and NIC results are appended to the
                // snapshot's lists in monitor order, while SERVER fills the snapshot itself.
                switch (monitor.m_nType)
                {
                    case PERFORMANCE_MONITOR_TYPE.SERVER:
                        ((ServerPerformanceMonitor)monitor).Update(ref serverInfo);
                        break;
                    case PERFORMANCE_MONITOR_TYPE.APP:
                        MonitoringAppInfo appInfo = new MonitoringAppInfo();
                        ((AppPerformanceMonitor)monitor).Update(ref appInfo);
                        serverInfo.m_lstAppInfo.Add(appInfo);
                        break;
                    case PERFORMANCE_MONITOR_TYPE.DISK:
                        MonitoringDiskInfo diskInfo = new MonitoringDiskInfo();
                        ((DiskPerformanceMonitor)monitor).Update(ref diskInfo);
                        serverInfo.m_lstDiskInfo.Add(diskInfo);
                        break;
                    case PERFORMANCE_MONITOR_TYPE.NIC:
                        MonitoringNicInfo nicInfo = new MonitoringNicInfo();
                        ((NicPerformanceMonitor)monitor).Update(ref nicInfo);
                        serverInfo.m_lstNicInfo.Add(nicInfo);
                        break;
                }
            }

            // Publishing with one reference assignment means a reader of GetCurrentServerInfo gets
            // either the previous snapshot or this complete one, never a half-filled one.
            m_CurrentServerInfo = serverInfo;
        }

        /// <summary>
        /// The figures of the last update, or null before the first one.
        /// </summary>
        public MonitoringServerInfo GetCurrentServerInfo()
        {
            return m_CurrentServerInfo;
        }

        public void StartService()
        {
            // First tick after 1000 ms, then every 1000 ms.
            m_UpdateTimer.Change(UPDATE_INTERVAL, UPDATE_INTERVAL);
        }

        public void StopService()
        {
            // Disarms the timer; a callback already running still completes, and the last snapshot
            // stays readable.
            m_UpdateTimer.Change(Timeout.Infinite, Timeout.Infinite);
        }
    }

    /// <summary>
    /// Holds only the type tag and display name; Update is declared on each subclass with its own
    /// info type, so callers must cast.
    /// </summary>
    public abstract class PerformanceMonitor
    {
        public PERFORMANCE_MONITOR_TYPE m_nType;
        public string m_strName;

        public void SetType(PERFORMANCE_MONITOR_TYPE type) { m_nType = type; }
    }

    public class ServerPerformanceMonitor : PerformanceMonitor
    {
        private PerformanceCounter m_CPUCounter = null;
        private PerformanceCounter m_AvailableMemoryCounter = null;
        public uint m_nTotalMemoryMB;

        public ServerPerformanceMonitor()
        {
            SetType(PERFORMANCE_MONITOR_TYPE.SERVER);
            // Display name of this monitor; Update does not copy it into the snapshot.
            m_strName = "Recording Server";

            try
            {
                // "_Total" combines all processors, so the value is a percentage of the whole
                // machine.
                m_CPUCounter = new PerformanceCounter("Processor", "% Processor Time", "_Total");
                // A rate counter's first NextValue returns 0 because it needs two samples; reading
                // once here makes the first Update report the interval since construction.
                m_CPUCounter.NextValue();
                m_AvailableMemoryCounter = new PerformanceCounter("Memory", "Available MBytes");
                m_AvailableMemoryCounter.NextValue();

                // Capacity is in bytes, so it is divided twice by 1024 below. The installed
                // modules are summed.
                ManagementObjectSearcher mos = new ManagementObjectSearcher("SELECT Capacity FROM Win32_PhysicalMemory");

                foreach (ManagementObject mo in mos.Get())
                {
                    if (mo != null)
                    {
                        ulong nCapacity = Convert.ToUInt64(mo.Properties["Capacity"].Value);
                        // E.g. two 8589934592-byte modules add 8192 each, for a total of 16384 MB.
                        m_nTotalMemoryMB += (uint)(nCapacity / 1024 / 1024);
                    }
                }
            }
            catch (Exception ex)
            {
                LOG.OutputDebugString(LOG.LogLevel.ERROR, this, string.Format("### DllHealthChkMan:: ServerPerformanceMonitor() Error - {0}", ex.ToString()));
            }
        }

        public void Update(ref CommonLib.Control.MonitoringServerInfo serverInfo)
        {
            // If the constructor failed before a counter was created, that counter is still null
            // here, so this throws, the catch logs it, and the fields keep their defaults.
            try
            {
                // Convert.ToUInt32 rounds the float to the nearest whole number, with ties going
                // to the even one, e.g. 12.5 becomes 12.
                serverInfo.m_nCPU = Convert.ToUInt32(m_CPUCounter.NextValue());

                uint nAvailableMBytes = Convert.ToUInt32(m_AvailableMemoryCounter.NextValue());
                // Used memory is total minus available, e.g. 16384 MB total and 4096 MB available
                // give 12288.
                serverInfo.m_nMemory = m_nTotalMemoryMB - nAvailableMBytes;
                serverInfo.m_nTotalMemory = m_nTotalMemoryMB;
            }
            catch (Exception ex)
            {
                LOG.OutputDebugString(LOG.LogLevel.ERROR, this, string.Format("### DllHealthChkMan:: ServerPerformanceMonitor::Update() Error - {0}", ex.ToString()));
            }
        }
    }

    public class AppPerformanceMonitor : PerformanceMonitor
    {
        private PerformanceCounter m_ProcessCPUCounter = null;
        private PerformanceCounter m_ProcessVirtualBytesCounter = null;
        private PerformanceCounter m_ProcessWorkingSetPrivateCounter = null;

        public AppPerformanceMonitor(string strName)
        {
            SetType(PERFORMANCE_MONITOR_TYPE.APP);
            m_strName = strName;

            try
            {
                // The Process counters take the process name as instance; its % Processor Time is
                // summed over all processors, so it can exceed 100 on a multi-core machine.
                m_ProcessCPUCounter = new PerformanceCounter("Process", "% Processor Time", strName);
                m_ProcessCPUCounter.NextValue();
                m_ProcessVirtualBytesCounter = new PerformanceCounter("Process", "Virtual Bytes", strName);
                m_ProcessVirtualBytesCounter.NextValue();
                m_ProcessWorkingSetPrivateCounter = new PerformanceCounter("Process", "Working Set - Private", strName);
                m_ProcessWorkingSetPrivateCounter.NextValue();
            }
            catch (Exception ex)
            {
                LOG.OutputDebugString(LOG.LogLevel.ERROR, this, string.Format("### DllHealthChkMan:: AppPerformanceMonitor() Error - {0}", ex.ToString()));
            }
        }

        public void Update(ref CommonLib.Control.MonitoringAppInfo appInfo)
        {
            try
            {
                appInfo.m_strName = m_strName;
                appInfo.m_nCPU = Convert.ToUInt32(m_ProcessCPUCounter.NextValue());
                // Bytes are converted to whole MB, e.g. 1610612736 virtual bytes give 1536.
                appInfo.m_nVirtualBytes = Convert.ToUInt32(m_ProcessVirtualBytesCounter.NextValue() / 1024 / 1024);
                appInfo.m_nWorkingSetPrivate = Convert.ToUInt32(m_ProcessWorkingSetPrivateCounter.NextValue() / 1024 / 1024);
            }
            catch (Exception ex)
            {
                LOG.OutputDebugString(LOG.LogLevel.ERROR, this, string.Format("### DllHealthChkMan:: AppPerformanceMonitor::Update() Error - {0}", ex.ToString()));
            }
        }
    }

    public class DiskPerformanceMonitor : PerformanceMonitor
    {
        private PerformanceCounter m_DiskAvgBytesReadCounter = null;
        private PerformanceCounter m_DiskAvgBytesWriteCounter = null;
        private PerformanceCounter m_DiskAvgReadQueueLengthCounter = null;
        private PerformanceCounter m_DiskAvgWriteQueueLengthCounter = null;
        private PerformanceCounter m_DiskAvgSecReadCounter = null;
        private PerformanceCounter m_DiskAvgSecWriteCounter = null;

        public DiskPerformanceMonitor(string strName)
        {
            SetType(PERFORMANCE_MONITOR_TYPE.DISK);
            m_strName = strName;

            try
            {
                // Each LogicalDisk counter opens the instance named by the drive name, e.g. "C:",
                // and is read once so the first Update has a sampled interval.
                m_DiskAvgBytesReadCounter = new PerformanceCounter("LogicalDisk", "Avg. Disk Bytes/Read", m_strName);
                m_DiskAvgBytesReadCounter.NextValue();
                m_DiskAvgBytesWriteCounter = new PerformanceCounter("LogicalDisk", "Avg. Disk Bytes/Write", m_strName);
                m_DiskAvgBytesWriteCounter.NextValue();
                m_DiskAvgReadQueueLengthCounter = new PerformanceCounter("LogicalDisk", "Avg. Disk Read Queue Length", m_strName);
                m_DiskAvgReadQueueLengthCounter.NextValue();
                m_DiskAvgWriteQueueLengthCounter = new PerformanceCounter("LogicalDisk", "Avg. Disk Write Queue Length", m_strName);
                m_DiskAvgWriteQueueLengthCounter.NextValue();
                m_DiskAvgSecReadCounter = new PerformanceCounter("LogicalDisk", "Avg. Disk sec/Read", m_strName);
                m_DiskAvgSecReadCounter.NextValue();
                m_DiskAvgSecWriteCounter = new PerformanceCounter("LogicalDisk", "Avg. Disk sec/Write", m_strName);
                m_DiskAvgSecWriteCounter.NextValue();
            }
            catch (Exception ex)
            {
                LOG.OutputDebugString(LOG.LogLevel.ERROR, this, string.Format("### DllHealthChkMan:: DiskPerformanceMonitor() Error - {0}", ex.ToString()));
            }
        }

        /// <summary>
        /// Called each tick; the six counter values are averages over the time since the previous
        /// read.
        /// </summary>
        public void Update(ref CommonLib.Control.MonitoringDiskInfo diskInfo)
        {
            try
            {
                // Trimming turns "C:" into "C".
                diskInfo.m_strName = m_strName.Trim(':');
                diskInfo.m_nAvgDiskBytesRead = m_DiskAvgBytesReadCounter.NextValue();
                diskInfo.m_nAvgDiskBytesWrite = m_DiskAvgBytesWriteCounter.NextValue();
                diskInfo.m_nAvgDiskReadQueueLength = m_DiskAvgReadQueueLengthCounter.NextValue();
                diskInfo.m_nAvgDiskWriteQueueLength = m_DiskAvgWriteQueueLengthCounter.NextValue();
                diskInfo.m_nAvgDiskSecRead = m_DiskAvgSecReadCounter.NextValue();
                diskInfo.m_nAvgDiskSecWrite = m_DiskAvgSecWriteCounter.NextValue();

                System.IO.DriveInfo[] drives = System.IO.DriveInfo.GetDrives();
                // First throws if no drive name contains m_strName. The catch below logs this,
                // leaving the space fields unchanged.
                System.IO.DriveInfo drive = drives.First(x => x.Name.Contains(m_strName));

                if (drive != null)
                {
                    // TotalSize and TotalFreeSpace are bytes, so e.g. 1073741824000 bytes become
                    // 1024000 MB.
                    diskInfo.m_nTotalSpace = drive.TotalSize / 1024 / 1024;
                    diskInfo.m_nFreeSpace = drive.TotalFreeSpace / 1024 / 1024;
                }
            }
            catch (Exception ex)
            {
                LOG.OutputDebugString(LOG.LogLevel.ERROR, this, string.Format("### DllHealthChkMan:: DiskPerformanceMonitor::Update() Error - {0}", ex.ToString()));
            }
        }
    }

    public class NicPerformanceMonitor : PerformanceMonitor
    {
        private PerformanceCounter m_NetworkBytesSentCounter = null;
        private PerformanceCounter m_NetworkBytesReceivedCounter = null;
        /// <summary>
        /// Link speed in bits per second, as NetworkInterface reported it, while the sent and
        /// received figures are bytes per second. A 1 Gbit/s adapter reports 1000000000 here, and
        /// full load reads about 125000000 bytes/sec.
        /// </summary>
        private double m_nMaxSpeed;

        public NicPerformanceMonitor(string strName, double nMaxSpeed)
        {
            SetType(PERFORMANCE_MONITOR_TYPE.NIC);
            m_strName = strName;
            m_nMaxSpeed = nMaxSpeed;

            try
            {
                // The instance name must match a Network Interface counter instance; if it does
                // not, these calls throw, the catch logs it, and each Update then logs again.
                m_NetworkBytesSentCounter = new PerformanceCounter("Network Interface", "Bytes Sent/sec", m_strName);
                m_NetworkBytesSentCounter.NextValue();
                m_NetworkBytesReceivedCounter = new PerformanceCounter("Network Interface", "Bytes Received/sec", m_strName);
                m_NetworkBytesReceivedCounter.NextValue();
            }
            catch (Exception ex)
            {
                LOG.OutputDebugString(LOG.LogLevel.ERROR, this, string.Format("### DllHealthChkMan:: NicPerformanceMonitor() Error - {0}", ex.ToString()));
            }
        }

        public void Update(ref CommonLib.Control.MonitoringNicInfo nicInfo)
        {
            try
            {
                nicInfo.m_strName = m_strName;
                nicInfo.m_nMaxSpeed = m_nMaxSpeed;
                nicInfo.m_nBytesSent = m_NetworkBytesSentCounter.NextValue();
                nicInfo.m_nBytesReceived = m_NetworkBytesReceivedCounter.NextValue();
            }
            catch (Exception ex)
            {
                LOG.OutputDebugString(LOG.LogLevel.ERROR, this, string.Format("### DllHealthChkMan:: NicPerformanceMonitor::Update() Error - {0}", ex.ToString()));
            }
        }
    }
}
