// Stand-in for Fsp.Interop.VolumeInfo of the WinFsp .NET layer (a Windows file-system driver
// that no registry serves): the size and label a volume reports.
using System;

namespace Fsp.Interop
{
    public struct VolumeInfo
    {
        public UInt64 TotalSize;
        public UInt64 FreeSize;

        public String VolumeLabel
        {
            get { return mVolumeLabel; }
        }

        /// <summary>
        /// Labels are cut to 32 characters, the room WinFsp gives them.
        /// </summary>
        public void SetVolumeLabel(String value)
        {
            mVolumeLabel = value != null && value.Length > MAX_LABEL_LENGTH ?
                value.Substring(0, MAX_LABEL_LENGTH) : value;
        }

        String mVolumeLabel;

        const int MAX_LABEL_LENGTH = 32;
    }
}
