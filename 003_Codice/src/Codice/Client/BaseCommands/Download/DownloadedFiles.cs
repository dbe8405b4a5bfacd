/*
 * Collects the results of a Downloader's calls under one lock, so each range is added as a whole
 * and readers see a consistent state. Files added as downloaded always join the info list, but
 * their output paths are kept only when bWritten is set. The plain getters return copies. The
 * GetAndClear methods hand over the current list itself and start a new one, so the caller owns
 * what it receives.
 */
using System.Collections.Generic;

namespace Codice.Client.BaseCommands.Download
{
    public class DownloadedFiles
    {
        internal void AddDownloadRange(IList<DownloadFileInfo> files)
        {
            if (files.Count == 0)
                return;

            lock (mLock)
            {
                mDownloadedFileInfos.AddRange(files);

                foreach (DownloadFileInfo file in files)
                {
                    // Unwritten files, such as those skipped on cancel or failed, are kept as
                    // infos but contribute no path.
                    if (!file.bWritten)
                        continue;

                    mDownloadedFiles.Add(file.outputfile);
                }
            }
        }

        internal void AddDownloaded(DownloadFileInfo file)
        {
            lock (mLock)
            {
                mDownloadedFileInfos.Add(file);

                if (!file.bWritten)
                    return;

                mDownloadedFiles.Add(file.outputfile);
            }
        }

        internal void AddMissingRange(IList<DownloadFileInfo> files)
        {
            if (files.Count == 0)
                return;

            lock (mLock)
            {
                mMissingFileInfos.AddRange(files);
            }
        }

        internal void AddMissing(DownloadFileInfo file)
        {
            lock (mLock)
            {
                mMissingFileInfos.Add(file);
            }
        }

        internal List<string> GetDownloadedFiles()
        {
            lock (mLock)
            {
                return new List<string>(mDownloadedFiles);
            }
        }

        internal List<DownloadFileInfo> GetDownloadedFileInfos()
        {
            lock (mLock)
            {
                return new List<DownloadFileInfo>(mDownloadedFileInfos);
            }
        }

        /// <summary>
        /// Also clears the path list read by GetDownloadedFiles, so both views restart together;
        /// the missing list is left untouched.
        /// </summary>
        internal List<DownloadFileInfo> GetAndClearDownloadedFileInfos()
        {
            List<DownloadFileInfo> result;

            lock (mLock)
            {
                result = mDownloadedFileInfos;
                mDownloadedFileInfos = new List<DownloadFileInfo>();
                mDownloadedFiles.Clear();
            }

            return result;
        }

        internal List<DownloadFileInfo> GetAndClearMissingFiles()
        {
            List<DownloadFileInfo> result;

            lock (mLock)
            {
                result = mMissingFileInfos;
                mMissingFileInfos = new List<DownloadFileInfo>();
            }

            return result;
        }

        /// <summary>
        /// Paths of written files only, a subset of the entries in mDownloadedFileInfos.
        /// </summary>
        List<string> mDownloadedFiles = new List<string>();
        List<DownloadFileInfo> mDownloadedFileInfos = new List<DownloadFileInfo>();
        List<DownloadFileInfo> mMissingFileInfos = new List<DownloadFileInfo>();
        object mLock = new object();
    }
}
