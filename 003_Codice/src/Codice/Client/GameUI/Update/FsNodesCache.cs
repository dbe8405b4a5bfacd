/*
 * Caches file-system entries by full path for repeated lookups. A miss reads the parent directory
 * once and caches every entry in it, so later lookups of siblings hit the cache. A path that is
 * still not found returns FsNode.Missing without being cached. InvalidateFSEntry removes one entry
 * and, for a directory, every cached path beneath it.
 */
using System;
using System.IO;
using System.Collections.Generic;

using Codice.Client.Common;

namespace Codice.Client.GameUI.Update
{
    internal class FsNodesCache
    {
        internal FsNode GetFsNode(string path)
        {
            FsNode result;
            if (mFsNodesCache.TryGetValue(path, out result))
                return result;

            //instead of caching the requested dir, cache the parent dir
            string dir = WorkspacePath.GetParentDirectory(path, Path.DirectorySeparatorChar);
            IReadOnlyList<FsNode> nodes = mFSReader.GetNodes(dir);
            // A null or empty listing also returns Missing and caches nothing, so the next request
            // reads the directory again.
            if (nodes == null || nodes.Count == 0)
                return FsNode.Missing;

            //cache each file as it is needed
            foreach(FsNode node in nodes)
                mFsNodesCache[Path.Combine(dir, node.Name)] = node;

            if (mFsNodesCache.TryGetValue(path, out result))
                return result;

            return FsNode.Missing;
        }

        internal void InvalidateFSEntry (string wkPath)
        {
            if (string.IsNullOrEmpty (wkPath))
                return;

            FsNode node;
            if (!mFsNodesCache.TryGetValue(wkPath, out node))
                return;

            mFsNodesCache.Remove(wkPath);

            if (!node.IsDir)
                return;

            // The trailing separator protects siblings that share a prefix: invalidating /wk/src
            // removes /wk/src/a.cs but not /wk/srcx.
            wkPath = PathHelper.GetPathWithSlash(wkPath, Path.DirectorySeparatorChar);
            StringComparison comparison = PathHelper.GetPathComparison();

            // Keys are collected first because removing entries from a Dictionary while
            // enumerating it throws.
            List<string> keys = new List<string>();

            foreach (string key in mFsNodesCache.Keys)
            {
                if (!key.StartsWith(wkPath, comparison))
                    continue;

                keys.Add(key);
            }

            if (keys.Count == 0)
                return;

            foreach (string key in keys)
                mFsNodesCache.Remove(key);
        }

        Dictionary<string, FsNode> mFsNodesCache = new Dictionary<string, FsNode>(PathHelper.GetPathComparer());
        FsReader mFSReader = new FsReader();
    }
}
