using System;
using System.Collections.Generic;


using CommonLib;
using CommonLib.Control;


using LOG = CommonLib.Control.NVRUtil;
namespace DllHealthChkMan.Contents.RaidInfo
{
    public class RaidDriveGroupInfoComparer : IEqualityComparer<RaidDriveGroupInfo>
    {

        /// <summary>
        /// Either argument being null gives false, even when both are null. Otherwise this defers
        /// to the type's own Equals.
        /// </summary>
        public bool Equals(RaidDriveGroupInfo RaidDriveGroupInfo1, RaidDriveGroupInfo RaidDriveGroupInfo2)
        {

            //Check whether any of the compared objects is null.
            if (RaidDriveGroupInfo1 == null || RaidDriveGroupInfo2 == null)
                return false;

            if (RaidDriveGroupInfo1.Equals(RaidDriveGroupInfo2))
                return true;
            else
                return false;
        }

        // If Equals() returns true for a pair of objects 
        // then GetHashCode() must return the same value for these objects.

        public int GetHashCode(RaidDriveGroupInfo RaidDriveGroupInfo)
        {

            //Check whether the object is null
            if (Object.ReferenceEquals(RaidDriveGroupInfo, null)) return 0;

            // Hashes by m_nIndex only, so the type's own Equals must treat objects with different
            // m_nIndex values as unequal for sets and lookups to work.
            return RaidDriveGroupInfo.m_nIndex.GetHashCode();

        }
    }

    /// <summary>
    /// One RAID controller vendor: it takes the volume map, reports its drive groups and says
    /// whether its controller is present.
    /// </summary>
    public interface RaidVendorInfo
    {
        void SetDiskVolumeInfo(List<DiskVolumeInfo> InfoList);

        List<RaidDriveGroupInfo> GetCurrentRaidDriveGroupInfo();

        bool IsExist();
    }

    public class DiskVolumeInfo
    {
        public int scsiTargetId;
        public uint scsiPort;
        public string driveVolumeName;

        public DiskVolumeInfo()
        {
            scsiTargetId = 0;
            scsiPort = 0;
            driveVolumeName = "";
        }
    }
}
