/*
 * Defers the download of diff file contents until a viewer needs them. Callers register each entry
 * with its repository, revision and extension. DownloadFiles queues the left and right entries
 * that are registered but have no local file, then runs a single DownloadAll on the data provider.
 * Finally it writes the downloaded path and detected encoding back into those entries, or marks
 * them purged.
 */
using System.Collections.Generic;
using System.Text;

using Codice.CM.Common;
using Codice.CM.Client.Differences;
using Codice.CM.Client.Differences.Graphic;

namespace Codice.Client.BaseCommands.Differences
{
    public class BigFileDownloader : IBigFileDownloader
    {
        public BigFileDownloader(DiffViewDataProvider dataProvider)
        {
            mDataProvider = dataProvider;
        }

        //IBigFileDownloader

        void IBigFileDownloader.DownloadFiles(DiffViewerData data, Encoding defaultEncoding)
        {
            // Both sides are queued before DownloadAll runs, and entries are filled only
            // afterwards, because the downloaded path is read from the provider once the download
            // is done.
            bool leftDownloaded = DownloadFile(data.Left);
            bool rightDownloaded = DownloadFile(data.Right);
            if (leftDownloaded || rightDownloaded)
                mDataProvider.DownloadAll();
            if (leftDownloaded)
                FillEntryContentInfo(data.Left, defaultEncoding);
            if (rightDownloaded)
                FillEntryContentInfo(data.Right, defaultEncoding);
        }

        bool IBigFileDownloader.ContainsPath(EntryData entry)
        {
            if (entry == null)
                return false;
            return mDownloadableFiles.ContainsKey(entry);
        }

        /// <summary>
        /// size is 0 whenever false is returned; otherwise it is the registered revision's Size.
        /// </summary>
        bool IBigFileDownloader.TryGetDownloadSize(EntryData entry, out long size)
        {
            size = 0;
            if (entry == null)
                return false;
            DiffFileDownloadData data;
            if (!mDownloadableFiles.TryGetValue(entry, out data))
                return false;
            size = data.Revision.Size;
            return true;
        }

        //Public API
        public void Clear()
        {
            mDownloadableFiles.Clear();
        }

        /// <summary>
        /// Dictionary Add throws if the same entry is registered twice before Clear.
        /// </summary>
        public void AddDownloadableFile(EntryData entry, RepositorySpec repSpec, RevisionInfo revInfo, string extension)
        {
            mDownloadableFiles.Add(entry, new DiffFileDownloadData(repSpec, revInfo, extension));
        }

        //Internal
        bool DownloadFile(EntryData entry)
        {
            // True only when the entry was queued. An entry whose file already exists locally is
            // left alone and keeps its current file.
            if (entry == null)
                return false;
            if (!string.IsNullOrEmpty(entry.File) && System.IO.File.Exists(entry.File))
                return false;
            DiffFileDownloadData data;
            if (!mDownloadableFiles.TryGetValue(entry, out data))
                return false;
            mDataProvider.DownloadFileContent(data.RepSpec.Server, data.Revision, data.Extension);
            return true;
        }

        void FillEntryContentInfo(EntryData entry, Encoding defaultEncoding)
        {
            // A purged revision gets IsPurged and keeps its File unchanged. Otherwise File is
            // replaced with the downloaded path, and its encoding is computed with defaultEncoding
            // passed along.
            DiffFileDownloadData data;
            if (!mDownloadableFiles.TryGetValue(entry, out data))
                return;
            if (mDataProvider.IsPurgedFile(data.RepSpec, data.Revision))
            {
                entry.IsPurged = true;
                return;
            }
            entry.File = mDataProvider.GetDownloadedFile(data.RepSpec, data.Revision);
            entry.Encoding = BaseServices.CalcFileEncoding(entry.File, defaultEncoding);
        }

        class DiffFileDownloadData
        {
            internal readonly RepositorySpec RepSpec;
            internal readonly RevisionInfo Revision;
            internal readonly string Extension;

            internal DiffFileDownloadData(RepositorySpec repSpec, RevisionInfo revision, string extension)
            {
                Revision = revision;
                RepSpec = repSpec;
                Extension = extension;
            }
        }

        DiffViewDataProvider mDataProvider;
        /// <summary>
        /// Keyed by EntryData, using that type's own equality.
        /// </summary>
        readonly Dictionary<EntryData, DiffFileDownloadData> mDownloadableFiles = new Dictionary<EntryData, DiffFileDownloadData>();
    }
}
