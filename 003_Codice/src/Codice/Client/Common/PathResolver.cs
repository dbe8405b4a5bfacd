/*
 * Turns a requested path into the spelling the filesystem uses, caching folder listings so
 * repeated lookups in the same folder avoid reading the disk. GetPath checks the cache first and
 * then the parent folder. When the parent's children are already cached, it asks Platform
 * directly. Otherwise it reads the parent through the IFsReader, caches each child and the parent,
 * and looks again. Every cache access in GetPath runs under one lock.
 */
using System.Collections.Generic;
using System.IO;

using Codice.Client.Commands;
using Codice.Utils;

namespace Codice.Client.Common
{
    public class PathResolver : IPathResolver
    {
        public PathResolver() : this(new FsReader())
        {
        }

        public PathResolver(IFsReader fsReader)
        {
            mFSReader = fsReader;
            mCache = new Dictionary<CachedPlasticPath, FSItemInfo>(); ;
        }

        public string GetPath(string path)
        {
            return GetPath(path, false);
        }

        public string GetPath(string path, bool processSymlinks)
        {
            lock (mLock)
            {
                // This first lookup uses the path as given, before it is made absolute.
                if (TryGetInfo(path, out var item))
                    return item.Path;

                // A bare volume specifier gets a separator so that it is made absolute as the
                // volume root; on Windows a bare drive such as C: means that drive's current
                // directory.
                if (Platform.IsWindowsVolumeSpecifier(path))
                    path += Path.DirectorySeparatorChar;

                path = Platform.GetAbsolutePath(path);

                // GetDirectoryName gives null for a root, so a root is treated as its own parent
                // and its own entries are listed.
                string parent = Path.GetDirectoryName(path);
                if (parent == null)
                    parent = path;

                string platformParent = null;

                if (TryGetInfo(parent, out var parentItem))
                {
                    platformParent = parentItem.Path;
                    // The folder was already listed and the path still missed the cache, so the
                    // folder is not read again and Platform resolves the path directly.
                    if (parentItem.AreChildrenCached)
                    {
                        return processSymlinks ?
                            Platform.GetSymLinkPath(path) :
                            Platform.GetPath(path);
                    }
                }

                if (platformParent == null)
                    platformParent = Platform.GetPath(parent);

                if (platformParent == null)
                    return null;

                var fsNodes = mFSReader.GetNodes(platformParent);

                // Children are keyed under this request's parent spelling and map to the platform
                // spelling, which is what the retry below returns.
                AddDirectoryChildren(parent, platformParent, fsNodes);

                if (fsNodes != null)
                {
                    // access it to give the correct path if there are different strings path but same location
                    if (TryGetInfo(path, out item))
                        return item.Path;
                }

                return processSymlinks ?
                    Platform.GetSymLinkPath(path) :
                    Platform.GetPath(path);
            }
        }

        public string GetPathWithSymlink(string path, bool processSymlinks)
        {
            // Symlink resolution bypasses the cache entirely and is used only when it is requested
            // and symlinks are supported.
            if (!processSymlinks || !SymlinkSupport.IsUnixOrEnabled())
            {
                return GetPath(path);
            }

            return Platform.GetSymLinkPath(path);
        }

        bool TryGetInfo(string path, out FSItemInfo info)
        {
            var key = new CachedPlasticPath(path);
            return mCache.TryGetValue(key, out info);
        }

        void Add(string path, string platformPath, bool bAreChildrenCached)
        {
            // Symlinks are never cached, so they always go through Platform.
            if (Platform.IsSymlink(platformPath))
                return;

            var key = new CachedPlasticPath(path);
            var value = new FSItemInfo(platformPath, bAreChildrenCached);
            mCache[key] = value;
        }

        void AddDirectoryChildren(string parent, string platformParent, IEnumerable<FsNode> children)
        {
            if (children != null)
            {
                // When both spellings agree, the platform child path also serves as the key, which
                // saves a second Combine.
                bool isSameName = parent.Equals(platformParent);

                foreach (FsNode child in children)
                {
                    string platformPath = Path.Combine(platformParent, child.Name);
                    string path = isSameName ? platformPath : Path.Combine(parent, child.Name);

                    // If the folder is being opened from a different path than where
                    // it is stored in disk, unity creates all generated data using the path
                    // as it is in disk, not the one we can get from Platform.GetPath(path).
                    // So, here we don't look for the path in the cache to ensure to generate
                    // the ones with the disk path, instead of the "requested" path.
                    Add(path, platformPath, false);
                }
            }

            Add(parent, platformParent, true);
        }

        class FSItemInfo
        {
            internal readonly string Path;
            internal readonly bool AreChildrenCached;

            internal FSItemInfo(string path, bool bAreChildrenCached)
            {
                Path = path;
                AreChildrenCached = bAreChildrenCached;
            }
        }

        class CachedPlasticPath
        {
            internal CachedPlasticPath(string path)
            {
                mPath = path;
                mHash = -1;
            }

            public override bool Equals(object obj)
            {
                // Equality ignores letter case through string.Compare with ignoreCase.
                return string.Compare(mPath, ((CachedPlasticPath)obj).mPath, true) == 0;
            }

            public override int GetHashCode()
            {
                // The hash is computed once and kept, with -1 marking that it is not yet computed.
                // On Windows the stored path itself is lower-cased first, so the hash also ignores
                // case there.
                if (mHash != -1)
                    return mHash;

                if (PlatformIdentifier.IsWindows())
                    mPath = mPath.ToLower();

                mHash = mPath.GetHashCode();

                return mHash;
            }

            public string mPath;
            private int mHash;
        }

        Dictionary<CachedPlasticPath, FSItemInfo> mCache;
        IFsReader mFSReader;
        object mLock = new object();
    }
}
