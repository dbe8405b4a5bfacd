/*
 * Fetches blobs through the puller into temporary files and caches each result by blob key, so a
 * blob is fetched at most once per instance. Dispose clears the cache and hands the temporary
 * files to RemoveTmpFiles.
 */
using System;
using System.Collections.Generic;

using Codice.Foreign;

namespace Codice.Client.BaseCommands.Sync.Pull.Data
{
    internal class GitCachedDataPuller : IGitCachedDataPuller, IDisposable
    {
        internal GitCachedDataPuller(IGitPuller gitPuller)
        {
            mGitPuller = gitPuller;
        }

        public GitFileData GetFile(string blob)
        {
            GitFileData gitFileData;

            // Repeated calls for the same blob return the same GitFileData instance.
            if (mCache.TryGetValue(blob, out gitFileData))
                return gitFileData;

            gitFileData = GetFromGitPuller(blob);

            mCache[blob] = gitFileData;
            return gitFileData;
        }

        GitFileData GetFromGitPuller(string blob)
        {
            // Each blob gets a fresh temporary path. The puller writes the content there and
            // returns its size.
            string tmpFilePath = mTmpFiles.GetTmpFile();

            GitFileData gitFileData = new GitFileData
            {
                Path = tmpFilePath,
                Size = mGitPuller.GetFile(blob, tmpFilePath)
            };

            return gitFileData;
        }

        public void Dispose()
        {
            mCache.Clear();
            mTmpFiles.RemoveTmpFiles();
        }

        readonly IGitPuller mGitPuller;
        readonly Dictionary<string, GitFileData> mCache =
            new Dictionary<string, GitFileData>();
        readonly TmpFiles mTmpFiles = new TmpFiles();
    }
}
