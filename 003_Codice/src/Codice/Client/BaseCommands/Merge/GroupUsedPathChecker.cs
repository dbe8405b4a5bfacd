/*
 * Wraps another ICheckPathInUse with a local set of used paths. IsPathInUse answers true from that
 * set first and asks the wrapped checker only on a miss. Callers record paths with AddUsedPath and
 * drop them all with Invalidate.
 */
using System;
using System.Collections.Generic;

using static Codice.CM.Common.Merge.ConflictPath;

using Codice.Client.Common;

namespace Codice.Client.BaseCommands.Merge
{
    class GroupUsedPathChecker : ICheckPathInUse
    {
        internal GroupUsedPathChecker(ICheckPathInUse pathInUseChecker)
        {
            mPathInUseChecker = pathInUseChecker;

            mItemPathCache = PathHelper.IsCaseInsensitiveFs() ?
                new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase) :
                new Dictionary<string, object>();
        }

        public bool IsPathInUse(string path)
        {
            if (mItemPathCache.ContainsKey(path))
                return true;

            return mPathInUseChecker.IsPathInUse(path);
        }

        public string GetPathSeparator()
        {
            return mPathInUseChecker.GetPathSeparator();
        }

        internal void Invalidate()
        {
            mItemPathCache.Clear();
        }

        internal void AddUsedPath(string path)
        {
            // Dictionary.Add throws ArgumentException for a key already present. Recording the
            // same path twice, or on a case-insensitive file system a path differing only in case,
            // fails until Invalidate clears the set.
            mItemPathCache.Add(path, null);
        }

        ICheckPathInUse mPathInUseChecker;
        Dictionary<string, object> mItemPathCache;
    }
}
