/*
 * Holds an XML-serializable view of one side of a merge conflict: change kind, item kind and full
 * cm paths resolved against a mount. Moved differences fill SrcPath and DstPath, while all others
 * fill only Path. The ShouldSerialize methods let XmlSerializer omit whichever paths stayed null.
 */
using Codice.CM.Common.Merge;
using Codice.CM.Common.Mount;

using DiffNodeStatus = Codice.CM.Common.Merge.Difference.DiffNodeStatus;

namespace Codice.Client.BaseCommands.Merge.Xml
{
    public class ConflictDifference
    {
        public ChangeType ChangeType;
        public ItemType ItemType;
        public string Path;
        public string SrcPath;
        public string DstPath;

        internal ConflictDifference()
        {
            // Needed for code that produces XML
        }

        internal ConflictDifference(Difference difference, MountPointWithPath mount)
        {
            ChangeType = GetChangeType(difference);
            // A difference with no revision info is classified as an xlink by GetItemTyoe.
            ItemType = GetFromRevInfo.GetItemTyoe(difference.RevInfo);

            // A move sets only SrcPath and DstPath, each converted through the mount's full path
            // lookup, so Path stays null.
            DiffMoved moved = difference as DiffMoved;
            if (moved == null)
            {
                Path = mount.GetFullCmPath(difference.Path);
                return;
            }

            SrcPath = mount.GetFullCmPath(moved.SrcPath);
            DstPath = mount.GetFullCmPath(moved.DstPath);
        }

        public bool ShouldSerializePath()
        {
            return Path != null;
        }

        public bool ShouldSerializeSrcPath()
        {
            return SrcPath != null;
        }

        public bool ShouldSerializeDstPath()
        {
            return DstPath != null;
        }

        ChangeType GetChangeType(Difference difference)
        {
            // Added, Deleted and Moved map one to one; every other status is reported as Changed.
            switch (difference.Status)
            {
                case DiffNodeStatus.Added:
                    {
                        return ChangeType.Added;
                    }

                case DiffNodeStatus.Deleted:
                    {
                        return ChangeType.Deleted;
                    }

                case DiffNodeStatus.Moved:
                    {
                        return ChangeType.Moved;
                    }
            }

            return ChangeType.Changed;
        }
    }
}
