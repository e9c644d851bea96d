/*
 * Holds one adapter's performance-counter instance name and link speed.
 */
using System.Management;

using LOG = CommonLib.Control.NVRUtil;

namespace DllHealthChkMan.Contents.ServerMonitoring
{
    class NICInfo
    {
        public string strNICInstanceName;
        public long nMaxSpeed;
    }
}
