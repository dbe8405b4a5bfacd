/*
 * Wraps the platform's default node reader and keeps each directory's child list in a concurrent
 * dictionary keyed by path, matched with PathHelper's path comparer, so each directory is read
 * from disk at most once per instance.
 */
using System.Collections.Concurrent;
using System.Collections.Generic;

using Codice.Utils;

namespace Codice.Client.Common.FsNodeReaders
{
    public class CachedFsNodeReader : FsReader.IFsNodeReader
    {
        readonly FsReader.IFsNodeReader mReader;
        readonly ConcurrentDictionary<string, IReadOnlyList<FsNode>> mFsNodeByPath =
            new ConcurrentDictionary<string, IReadOnlyList<FsNode>>(PathHelper.GetPathComparer());

        public CachedFsNodeReader()
        {
            mReader = DefaultFsNodeReader.GetDefaultReader();
        }

        public IReadOnlyList<FsNode> GetDirectoryChildren(string directory)
        {
            // Entries are never refreshed or removed, so later disk changes are not seen; under
            // concurrent calls GetOrAdd may run the reader more than once, but only one result is
            // stored.
            return mFsNodeByPath.GetOrAdd(directory, (key) => mReader.GetDirectoryChildren(directory));
        }
    }
}
