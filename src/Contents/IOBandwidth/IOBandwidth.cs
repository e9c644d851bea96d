/*
 * Samples the write throughput of each physical disk from the PhysicalDisk performance counter
 * category and keeps a running average for each disk. The constructor reads the interval and
 * sample count from the ini file first, because both size what comes after. It then builds one
 * PDriveBandwidthInfo per counter instance and starts a thread-pool timer that samples every disk
 * on each tick. When a sample fails, or a caller asks for an average by name, the counter
 * instances are rescanned: new disks are added and vanished ones are disposed. Reads and changes
 * to the disk list go through lockObjectList, which the timer thread and the public getters share.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Management;
using System.Threading;

using CommonLib;
using CommonLib.Control;

using MSLib;
using MSLib.MSInfo;

namespace DllHealthChkMan.Contents.IOBandwidth
{
    public sealed class IOBandwidth
    {
        #region Constant 

        /// <summary>
        /// Milliseconds: the timer's first delay, the fallback period, and the multiplier that
        /// turns the ini interval in seconds into a period.
        /// </summary>
        private const int DEFAULT_INTERVAL = 1000;
        /// <summary>
        /// Fallback number of samples each per-disk average is built from.
        /// </summary>
        private const int DEFAULT_CYCLE = 10;
        /// <summary>
        /// Level passed as the first argument to NVRUtil.OutputDebugString.
        /// </summary>
        private const int INFO = 2;
        #endregion

        #region private Member
        /// <summary>
        /// Timer period in milliseconds, set by ChkVariableFromIni before the timer starts.
        /// </summary>
        private int checkInterval;
        /// <summary>
        /// Sample count handed to every PDriveBandwidthInfo, including disks that
        /// ChkPDriveInfoChange adds later.
        /// </summary>
        private int checkCycle;
        
        /// <summary>
        /// One entry per physical disk instance; created in InitializeComponent and afterwards
        /// changed in place under lockObjectList.
        /// </summary>
        private List<PDriveBandwidthInfo> lstPDriveBandwidthInfo;

        /// <summary>
        /// Kept in a field so the timer stays referenced while this object lives; its callbacks run
        /// on thread-pool threads.
        /// </summary>
        private System.Threading.Timer CheckTimer;

        /// <summary>
        /// Guards lstPDriveBandwidthInfo, because the timer callback and callers on other threads
        /// can run at the same time.
        /// </summary>
        private Object lockObjectList = new Object();
        #endregion


        #region Constructor 
        public IOBandwidth()
        {
            // Must run first: InitializeComponent passes checkCycle to each disk, and the timer
            // below uses checkInterval.
            ChkVariableFromIni();
            InitializeComponent();
            CheckTimer = new System.Threading.Timer(CheckTimer_Elapsed);
            // First tick after one second, then every checkInterval ms; an ini value of 5 gives
            // ticks at 1 s, 6 s, 11 s and so on. A period of zero makes the timer fire once only.
            CheckTimer.Change(DEFAULT_INTERVAL, checkInterval);
            NVRUtil.OutputDebugString(INFO, this, "### DllHealthChkManager::###########Initialize done.......");
        }

        /// <summary>
        /// Reads HealthCheckInterval in seconds and HealthCheckCycle as a sample count; empty,
        /// non-numeric or non-positive values fall back to defaults, e.g. "5" gives a 5000 ms
        /// interval and "0" gives 1000 ms.
        /// </summary>
        private void ChkVariableFromIni()
        {
            try
            {
                string strInt = MSInfoManager.IniReadValue(MSInfoManager.CommonSession, "HealthCheckInterval");
                string strCycle = MSInfoManager.IniReadValue(MSInfoManager.CommonSession, "HealthCheckCycle");
                int tempVar = 0;
                
                if(!strInt.Equals(""))
                {
                    // A failed parse leaves tempVar at 0, which falls into the default branch
                    // below.
                    int.TryParse(strInt, out tempVar);
                    if(tempVar > 0)
                    {
                        checkInterval = tempVar*DEFAULT_INTERVAL;
                    }
                    else
                        checkInterval = DEFAULT_INTERVAL;
                }
                else
                    checkInterval = DEFAULT_INTERVAL;

                if(!strCycle.Equals(""))
                {
                    // tempVar is reused, but TryParse overwrites it, so the interval value does
                    // not carry over into the cycle.
                    int.TryParse(strCycle, out tempVar);
                    if(tempVar >0)
                    {
                        checkCycle = tempVar;
                    }
                    else
                    {
                        checkCycle = DEFAULT_CYCLE;
                    }
                }
                else
                {
                    checkCycle = DEFAULT_CYCLE;
                }
                
            }
            catch(Exception e)
            {
                // On a failure the method returns early, so whatever fields were not yet set stay
                // zero; a zero cycle then reaches the average calculators and a zero interval
                // reaches the timer.
                NVRUtil.OutputDebugString(INFO, this, "### DllHealthChkMan::ChkVariableFromIni() failed : " + e.Message);
                return;
            }
        }

        /// <summary>
        /// Skips the _Total aggregate and any instance name of two characters or fewer. If listing
        /// the instances throws, the list keeps whatever was added before the failure, possibly
        /// nothing.
        /// </summary>
        private void InitializeComponent()
        {
            lock (lockObjectList)
            {
                lstPDriveBandwidthInfo = new List<PDriveBandwidthInfo>();

                PerformanceCounterCategory pcPhysicalDisk = new PerformanceCounterCategory("PhysicalDisk");

                try
                {
                    foreach (string strName in pcPhysicalDisk.GetInstanceNames())
                    {
                        if (!strName.Equals("_Total") && strName.Length > 2)
                        {
                            lstPDriveBandwidthInfo.Add(new PDriveBandwidthInfo(strName, checkCycle));
                        }
                    }
                }
                catch (System.Exception e)
                {
                    NVRUtil.OutputDebugString(INFO, this, String.Format("### DllHealthChkManager::InitializeComponent() [{0}] ###\n", e.Message));
                }

                NVRUtil.OutputDebugString(INFO, null, "### DllHealthChkMan::InitializeComponent() Done");
            }

        }
        #endregion

        #region Methods 
        private void CheckTimer_Elapsed(Object sender)
        {
            updateBandwidthInfo();
        }

        /// <summary>
        /// physical Disk의 info를 update한다.
        /// </summary>
        /// All bandwidth infomation is saved in lstPDriveBandwidthInfo

        private void updateBandwidthInfo()
        {
            // Set when any disk's sample fails; the rescan below then adds or removes instances.
            bool needToCheckForChange = false;

            lock (lockObjectList)
            {
                foreach (PDriveBandwidthInfo info in lstPDriveBandwidthInfo)
                {
                    if (info.UpdateInfo() == RET_TYPE.RET_FAIL)
                    {
                        needToCheckForChange = true;
                    }
                }
            }


            // The rescan runs only after the foreach has ended, because it adds to and removes
            // from the list, which would break an enumeration in progress.
            if (needToCheckForChange)
            {
                ChkPDriveInfoChange();
            }
        }

        /// <summary>
        /// Returns 0 instead of throwing when the list was never created.
        /// </summary>
        private int GetPhysicalDiskNum()
        {
            lock (lockObjectList)
            {
                if (lstPDriveBandwidthInfo == null)
                {
                    return 0;
                }

                return lstPDriveBandwidthInfo.Count;
            }
        }

        /// <summary>
        /// The index is a list position, which shifts when ChkPDriveInfoChange removes a disk; an
        /// index at or past Count gives null.
        /// </summary>
        public String GetPhysicalDiskName(int driveNumber)
        {
            lock (lockObjectList)
            {
                if (lstPDriveBandwidthInfo.Count > driveNumber)
                {
                    return lstPDriveBandwidthInfo[driveNumber].GetDriveName();
                }

                return null;
            }

        }

        /// <summary>
        /// Reads the counter directly instead of the average; returns -1 for an index past the end
        /// or when the read throws.
        /// </summary>
        public double GetWriteInfo(int driveNumber)
        {
            try
            {
                lock (lockObjectList)
                {
                      if (lstPDriveBandwidthInfo.Count > driveNumber)
                      {
                          return lstPDriveBandwidthInfo[driveNumber].GetWriteInfo();
                      }
                      else
                      {
                          return -1.0;
                      }
                }
            }
            catch (System.Exception e)
            {
                NVRUtil.OutputDebugString(INFO, this,
                    String.Format("### DllHealthChkManager:: GetWriteInfo errer in drive[{0}] - {1} ", driveNumber, e.Message));
                
                return -1;
            }

        }

        /// <summary>
        /// Returns the average built from the sampled history of the disk at this position; -1 for
        /// an index past the end or on failure.
        /// </summary>
        public double GetWriteAverageInfo(int driveNumber)
        {
            try
            {
                lock (lockObjectList)
                {
                    if (lstPDriveBandwidthInfo.Count > driveNumber)
                    {
                        return lstPDriveBandwidthInfo[driveNumber].GetWriteAverage();
                    }
                    else
                    {
                        return -1.0;
                    }
                }
            }
            catch (System.Exception e)
            {
                NVRUtil.OutputDebugString(INFO, this,
                    String.Format("### DllHealthChkManager:: GetWriteAverageInfo error in drive[{0}] - {1} ", driveNumber, e.Message));
                
                return -1.0;
            }
        }

        /// <summary>
        /// Refreshes the instance list first, then returns the average of the first disk whose name
        /// contains the argument. For example "E:" matches a disk named "D: E:". Returns -1 when
        /// nothing matches or on failure.
        /// </summary>
        public double GetWriteAverageInfo(String drivename)
        {
            try
            {
                // Runs before the lock below is taken, since it takes the same lock itself.
                ChkPDriveInfoChange();

                lock (lockObjectList)
                {
                    foreach (PDriveBandwidthInfo info in lstPDriveBandwidthInfo)
                    {
                        if (info.GetDriveName().Contains(drivename))
                        {
                            return info.GetWriteAverage();
                        }
                    }
                }

                return -1.0;

            }
            catch (System.Exception e)
            {
                NVRUtil.OutputDebugString(INFO, this,
                    String.Format("### DllHealthChkManager:: GetWriteAverageInfo error in drive[{0}] - {1} ", drivename, e.Message));
                return -1.0;
            }
        }

        /// <summary>
        /// Returns the warning flag of the first disk whose name contains drivename; when no disk
        /// matches, or the search throws, the result is true.
        /// </summary>
        public bool IsEnableWarningWriteBandwidthExceed(String drivename)
        {
            try
            {
                lock (lockObjectList)
                {
                    foreach (PDriveBandwidthInfo info in lstPDriveBandwidthInfo)
                    {
                        if (info.GetDriveName().Contains(drivename))
                        {
                            return info.bWarningWriteBandwidthExceed;
                        }
                    }

                }
            }
            catch (System.Exception)
            {

            }

            return true;
        }

        /// <summary>
        /// disk info의 변화를 장치한다. 
        /// </summary>
        public bool ChkPDriveInfoChange()
        {
            // Returns false when the category or the list could not be read and true otherwise;
            // additions and removals happen in the same pass under the lock.
            PerformanceCounterCategory pcPhysicalDisk;
            try
            {
                pcPhysicalDisk = new PerformanceCounterCategory("PhysicalDisk");

                string[] instanceNames = pcPhysicalDisk.GetInstanceNames();

                lock(lockObjectList)
                {
                    
                    // add new instance
                    bool[] bExist = new bool[lstPDriveBandwidthInfo.Count];

                    // bExist is sized before any addition, so disks appended in this pass lie
                    // beyond it and are never removed in the same pass. An existing entry left
                    // unmarked had no matching instance.
                    foreach (string strName in instanceNames)
                    {
                        bool bFind = false;

                        for(int i = 0; i< lstPDriveBandwidthInfo.Count; i++)
                        {
                            // Counter instance names carry a disk number and a space before the
                            // letters, e.g. "1 D: E:"; they are trimmed as the stored name was.
                            if (strName.Contains(lstPDriveBandwidthInfo[i].GetDriveName())
                                && (strName.Length > 2)
                                && PDriveBandwidthInfo.ToDriveName(strName).Equals(lstPDriveBandwidthInfo[i].GetDriveName()))
                            {
                                bFind = true;
                                bExist[i] = true;
                                break;
                            }
                        }

                        // An unmatched name becomes a new disk, passing the same filter that
                        // InitializeComponent uses.
                        if (!bFind && strName != "_Total" && strName.Length > 2)
                        {
                            lstPDriveBandwidthInfo.Add(new PDriveBandwidthInfo(strName, checkCycle));
                        }
                    }

                    // remove disappeared instance
                    for (int i = bExist.Length - 1; i >= 0; i--)
                    {
                        // The loop runs from the end, so removing an entry does not shift the
                        // lower indices that bExist still refers to.
                        if (!bExist[i])
                        {
                            // The counter is released before the entry is dropped from the list.
                            lstPDriveBandwidthInfo[i].Dispose();
                            lstPDriveBandwidthInfo.Remove(lstPDriveBandwidthInfo[i]);
                        }
                    }
                }
            }
            catch (System.Exception e)
            {
                NVRUtil.OutputDebugString(INFO, this,
                    String.Format("### DllHealthChkManager:: ChkPDriveInfoChange() error - {0} ", e.Message));
                return false;
            }

            return true;
        }

        /// <summary>
        /// Each name has its colons trimmed, so "D:" becomes "D", and the first disk whose name
        /// contains it has its warning flag cleared. The method then returns false at once, and
        /// later names are not processed. It returns true only when no name matches.
        /// </summary>
        public bool RefreshDiskInfo(List<String> lstSCSIDrive)
        {
            lock (lockObjectList)
            {
                foreach (string name in lstSCSIDrive)
                {
                    string realname = name.Trim(':');
                    foreach (PDriveBandwidthInfo info in lstPDriveBandwidthInfo)
                    {
                        if (info.GetDriveName().Contains(realname))
                        {
                            return info.bWarningWriteBandwidthExceed = false;
                        }
                    }
                }
            }
            return true;
        }

        #endregion

    }

    /// <summary>
    /// Wraps one PhysicalDisk counter instance: its Disk Write Bytes/sec counter, plus an averager
    /// that gets one sample per UpdateInfo call.
    /// </summary>
    public sealed class PDriveBandwidthInfo
    {
        private const int INFO = 2;

        private String driveName;
        private PerformanceCounter m_performanceCounter;
        private IOAverageCalculator m_averageCalculator;
        /// <summary>
        /// Starts true; in this code only RefreshDiskInfo clears it, and
        /// IOBandwidth.IsEnableWarningWriteBandwidthExceed reads it.
        /// </summary>
        public bool bWarningWriteBandwidthExceed;

        /// <summary>
        /// Leaves the counter and averager null, so UpdateInfo on such an instance lands in its
        /// catch and reports RET_FAIL.
        /// </summary>
        public PDriveBandwidthInfo()
        {
            driveName = "None";
            m_performanceCounter = null;
            m_averageCalculator = null;
            bWarningWriteBandwidthExceed = true;
        }

        public PDriveBandwidthInfo(String name, int defaultCycle)
        {
            // The stored name drops the disk number, while the counter still uses the full
            // instance name.
            driveName = ToDriveName(name);
            m_performanceCounter = new PerformanceCounter("PhysicalDisk", "Disk Write Bytes/sec", name);
            m_averageCalculator = new IOAverageCalculator(defaultCycle);
            bWarningWriteBandwidthExceed = true;
        }
        

        public RET_TYPE UpdateInfo()
        {
            try
            {
                // For this rate counter NextValue measures since the previous call, and the first
                // call on a new counter returns 0, so a new disk's first averaged sample is 0.
                double newval = m_performanceCounter.NextValue();
                m_averageCalculator.InsertWriteInfo(newval);
                return RET_TYPE.RET_SUCCESS;
            }
            catch (System.Exception e)
            {
                NVRUtil.OutputDebugString(INFO, this, String.Format("### DllHealthChkMan:: PDriveBandwidthInfo.UpdateInfo() Error - {0}", e.Message));
                return RET_TYPE.RET_FAIL;
            }
        }


        /// <summary>
        /// Trims digits from both ends, then leading spaces: "1 D: E:" gives "D: E:" and "0 C:"
        /// gives "C:". Digits inside the name stay.
        /// </summary>
        public static String ToDriveName(String name) { return name.Trim('0','1','2','3','4','5','6','7','8','9').TrimStart(); }

        public String GetDriveName() { return driveName; }

        public void SetDriveName(String name) { driveName = name;}

        public void Dispose() { m_performanceCounter.Dispose(); }
        
        /// <summary>
        /// Also calls NextValue, so it moves the starting point of the span that the next
        /// UpdateInfo sample covers.
        /// </summary>
        public double GetWriteInfo() { return m_performanceCounter.NextValue(); }
        
        /// <summary>
        /// Returns -1 when the averager throws, including when it is null.
        /// </summary>
        public double GetWriteAverage()
        {
            try
            {
                return m_averageCalculator.getWriteAverage();
            }
            catch (System.Exception e)
            {
                NVRUtil.OutputDebugString(INFO, this, String.Format("### DllHealthChkMan:: PDriveBandwidthInfo.GetWriteAverage() error - {0}", e.Message));
                return -1.0;
            }
        }
    }
}
