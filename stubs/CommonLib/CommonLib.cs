// Stand-in for the recorder's CommonLib (namespace CommonLib): the shared enums and the request
// and event objects that pass between the managers. Only the members this manager uses.
using System;
using System.Collections.Generic;

using CommonLib.IManager;

namespace CommonLib
{
    /// <summary>
    /// One success and one failure state, each known under three names.
    /// </summary>
    public enum RET_TYPE
    {
        RESULT_SUCCESS = 0,
        RET_SUCCESS = RESULT_SUCCESS,
        _SUCCESS = RESULT_SUCCESS,
        RESULT_FAIL = -1,
        RET_FAIL = RESULT_FAIL,
        _ERROR = RESULT_FAIL
    }

    public enum EVENT_TYPE
    {
        DISK_ADDED,
        DISK_REMOVED,
        RAID_STATUS_INFO,
        RAID_ERROR,
        RAID_REBUILD_FAILED
    }

    public enum REQ_TYPE
    {
        REQ_GET_RAID_INFO,
        REQ_GET_MONITORING_SERVER_INFO
    }

    public enum RES_CODE
    {
        RES_SUCCESS
    }

    public enum MAN_TYPE
    {
        SYSTEM,
        END
    }

    /// <summary>
    /// One bit per drive letter, A as bit 0; formatted with "{0}:" a single bit prints "D:".
    /// </summary>
    [Flags]
    public enum DRIVE_INDEX
    {
        A = 1 << 0, B = 1 << 1, C = 1 << 2, D = 1 << 3, E = 1 << 4, F = 1 << 5, G = 1 << 6,
        H = 1 << 7, I = 1 << 8, J = 1 << 9, K = 1 << 10, L = 1 << 11, M = 1 << 12, N = 1 << 13,
        O = 1 << 14, P = 1 << 15, Q = 1 << 16, R = 1 << 17, S = 1 << 18, T = 1 << 19, U = 1 << 20,
        V = 1 << 21, W = 1 << 22, X = 1 << 23, Y = 1 << 24, Z = 1 << 25
    }

    /// <summary>
    /// Win32_LogicalDisk DriveType codes.
    /// </summary>
    public enum DRIVE_TYPE
    {
        Fixed = 3
    }

    public static class DEF_NETWORK
    {
        public const double WRITE_BANDWIDTH_EXCEED_MBPS = 200;
    }

    public enum RAID_CONTROLLER_VENDOR
    {
        _INTEL
    }

    public enum INTEL_RAID_VIRTUAL_STATUS
    {
        _OFFLINE,
        _OPTIMAL,
        _PARTIAL_DEGRADED,
        _DEGRADED,
        OPTIMAL = _OPTIMAL
    }

    public enum INTEL_RAID_PHYSICAL_STATUS
    {
        _OFFLINE,
        _ONLINE,
        _UNCONFIG_GOOD,
        _UNCONFIG_BAD,
        _FAILED,
        _REBUILD,
        _FOREIGN,
        _HOTSPARE,
        ONLINE = _ONLINE,
        REBUILDING = _REBUILD
    }

    public class BaseObj
    {
    }

    public class RequestObj : BaseObj, IManInput
    {
        public REQ_TYPE m_nCommand;
        public RES_CODE m_nResCode;
        public List<BaseObj> m_lstData = new List<BaseObj>();

        public MAN_TYPE ManType { get; set; }
    }

    public class EventObj : BaseObj, IDisposable
    {
        public EVENT_TYPE m_nCommand;
        public int m_nParam;
        public List<BaseObj> m_lstData = new List<BaseObj>();

        public void Dispose()
        {
            m_lstData.Clear();
        }
    }
}
