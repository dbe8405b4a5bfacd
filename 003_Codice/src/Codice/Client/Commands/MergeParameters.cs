/*
 * Merge options in one mutable object: mode flags, a strategy, shelve creation and a
 * destination-changes check.
 */
using Codice.CM.Common;

namespace Codice.Client.Commands
{
    public class MergeParameters
    {
        public bool CherryPicking;
        public bool Subtractive;
        public bool Forced;
        public bool Interval;
        public MergeStrategy Strategy;
        public bool CreateShelve;
        public bool EnsureNoDstChanges;
    }
}
