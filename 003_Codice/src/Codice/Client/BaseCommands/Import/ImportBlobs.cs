/*
 * Keeps the content blobs read during an import, keyed by their mark. Each Blob records its size,
 * position, an optional temporary file, a hash, and the revision ids that use it. BlobCollection
 * always holds an empty blob under NO_DATA_BLOB. A second blob with a mark already in use is
 * ignored with a warning, so the first one added is kept.
 */
using System.Collections.Generic;

using Codice.CM.Common;
using Codice.LogWrapper;

namespace Codice.Client.BaseCommands.Import
{
    internal class Blob
    {
        internal long Mark;
        internal long Size;
        internal long Position;
        internal string TmpFile;
        internal HashInfo Hash;

        internal void AddRevId(long revId)
        {
            mRevIds.Add(revId);
        }

        /// <summary>
        /// A HashSet lookup; adding the same revision id twice keeps a single entry.
        /// </summary>
        internal bool HasRevId(long revId)
        {
            return mRevIds.Contains(revId);
        }

        readonly HashSet<long> mRevIds = new HashSet<long>();
    }

    internal class BlobCollection
    {
        internal BlobCollection()
        {
            mBlobs = new Dictionary<long, Blob>();
            AddEmptyBlob();
        }

        internal void AddBlob(Blob b)
        {
            if (mBlobs.ContainsKey(b.Mark))
            {
                mLog.WarnFormat("Blob {0} was already added", b.Mark);
                return;
            }

            mBlobs.Add(b.Mark, b);
        }

        internal bool Exists(long blobMark)
        {
            return mBlobs.ContainsKey(blobMark);
        }

        /// <summary>
        /// Returns null for an unknown mark.
        /// </summary>
        internal Blob GetBlob(long blobMark)
        {
            if (!mBlobs.ContainsKey(blobMark))
                return null;

            return mBlobs[blobMark];
        }

        /// <summary>
        /// Returns a new list, so callers can change it without affecting the collection.
        /// </summary>
        internal List<Blob> GetBlobs()
        {
            return new List<Blob>(mBlobs.Values);
        }

        void AddEmptyBlob()
        {
            Blob emptyBlob = new Blob();
            emptyBlob.Size = 0;
            emptyBlob.Mark = NO_DATA_BLOB;
            emptyBlob.Position = 0;

            mBlobs.Add(NO_DATA_BLOB, emptyBlob);
        }

        static readonly ILog mLog = LogManager.GetLogger("fast-import");

        /// <summary>
        /// Mark -1 is reserved for the zero-size blob added by the constructor, so AddBlob with
        /// this mark is ignored with a warning.
        /// </summary>
        internal const int NO_DATA_BLOB = -1;
        Dictionary<long, Blob> mBlobs;
    }
}
