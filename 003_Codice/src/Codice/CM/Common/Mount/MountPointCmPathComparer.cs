/*
 * Orders mount points by MountPath alone, using the StringComparer given at construction, so
 * whether case matters depends on that comparer; neither argument may be null.
 */
using System;
using System.Collections.Generic;

namespace Codice.CM.Common.Mount
{
    public class MountPointCmPathComparer : IComparer<MountPointWithPath>
    {
        public MountPointCmPathComparer(StringComparer pathComparer)
        {
            mPathComparer = pathComparer;
        }

        public int Compare(MountPointWithPath x, MountPointWithPath y)
        {
            return mPathComparer.Compare(x.MountPath, y.MountPath);
        }

        StringComparer mPathComparer;
    }
}
