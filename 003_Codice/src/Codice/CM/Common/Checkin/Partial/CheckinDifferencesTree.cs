/*
 * Holds the differences for one mount, grouped by kind, with nested trees for child mounts.
 * IsEmpty is true only when all four lists and the children are empty. Every list starts out
 * allocated, so these counts never meet a null list unless a caller assigns one.
 */
using System.Collections.Generic;

using Codice.CM.Common.Mount;
using Codice.CM.Common.Merge;

namespace Codice.CM.Common.Checkin.Partial
{
    public class CheckinDifferencesTree
    {
        public CheckinDifferencesTree(MountPointWithPath mount)
        {
            Mount = mount;
        }

        internal bool IsEmpty
        {
            get { return !HasDifferences && !HasChildren; }
        }

        internal bool HasChildren
        {
            get { return Children.Count > 0; }
        }

        internal bool HasDifferences
        {
            get
            {
                return Changed.Count > 0 || Added.Count > 0 || Deleted.Count > 0 || Moved.Count > 0;
            }
        }

        public MountPointWithPath Mount;
        public List<DiffChanged> Added = new List<DiffChanged>();
        public List<DiffChanged> Deleted = new List<DiffChanged>();
        public List<DiffChanged> Changed = new List<DiffChanged>();
        public List<DiffMoved> Moved = new List<DiffMoved>();
        public List<CheckinDifferencesTree> Children = new List<CheckinDifferencesTree>();
    }
}
