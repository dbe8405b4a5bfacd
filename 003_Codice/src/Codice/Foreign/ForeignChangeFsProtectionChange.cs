/*
 * Describes a change to a path's protection value. The new value goes to the base, and the
 * previous one is kept here, so consumers can compare the two and act only on a real transition.
 */
using System;

namespace Codice.Foreign
{
    public class ForeignChangeFsProtectionChange : ForeignChange
    {
        public ForeignChangeFsProtectionChange(string path, int fsProtection, int previousFsProtection)
            : base(path, fsProtection)
        {
            mPreviousFsProtection = previousFsProtection;
        }

        public override ForeignChangeType Type
        {
            get { return ForeignChangeType.FsProtectionChange; }
        }

        public int PreviousFsProtection { get { return mPreviousFsProtection; } }

        int mPreviousFsProtection = -1;
    }
}
