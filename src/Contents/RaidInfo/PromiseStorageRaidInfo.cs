/*
 * Fills the same RAID interface with no data: the volume list is ignored, null is returned for
 * groups, and presence is always true.
 */
using System.Collections.Generic;
using CommonLib;
using CommonLib.Control;

namespace DllHealthChkMan.Contents.RaidInfo
{
    public sealed class PromiseStorageRaidInfo : RaidVendorInfo
    {
        public void SetDiskVolumeInfo(List<DiskVolumeInfo> InfoList)
        {
        }

        public List<RaidDriveGroupInfo> GetCurrentRaidDriveGroupInfo()
        {
            return null;
        }

        public bool IsExist()
        {
            return true;
        }

    }
}
