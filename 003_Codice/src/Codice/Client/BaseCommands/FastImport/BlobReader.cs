/*
 * Lines must come in a fixed order: "blob", then an optional mark, then an optional "original-oid
 * " line, which is discarded, then the size line. For example, "blob", "mark :1", "original-oid …"
 * and "data 5" yield a blob with mark 1 and size 5.
 */
using Codice.Client.BaseCommands.Import;

namespace Codice.Client.BaseCommands.FastImport
{
    /// <summary>
    /// Reads a "blob" command: it records the mark, size and position of the content, which is
    /// skipped and read later when the blob is uploaded.
    /// </summary>
    class BlobReader : CommandReader
    {
        internal BlobReader(
            MarkReader markReader,
            DataSizeReader dataSizeReader,
            BlobCollection blobCollection)
        {
            mMarkReader = markReader;
            mDataSizeReader = dataSizeReader;
            mBlobCollection = blobCollection;
        }

        internal override bool Process(ImportFileReader reader)
        {
            // Only a line that is exactly "blob" is handled; any other line makes this reader
            // return false.
            if (reader.GetCurrentLine() != BLOB_COMMAND)
                return false;

            Remember(BLOB_COMMAND);

            Blob blob = new Blob();
            // Without a mark line, the blob keeps the NO_DATA_BLOB mark.
            blob.Mark = BlobCollection.NO_DATA_BLOB;

            string line = NextLine(reader);

            if (mMarkReader.IsMark(line))
            {
                blob.Mark = mMarkReader.Read(line);
                line = NextLine(reader);
            }

            if (line.StartsWith(ORIGINAL_OID_PREFIX))
                line = NextLine(reader);

            blob.Size = mDataSizeReader.Read(line);

            // The reader records where the content lies, and the content is read only later.
            reader.LocateBlob(blob);

            mBlobCollection.AddBlob(blob);
            return true;
        }

        readonly MarkReader mMarkReader;
        readonly DataSizeReader mDataSizeReader;
        readonly BlobCollection mBlobCollection;

        const string BLOB_COMMAND = "blob";
        const string ORIGINAL_OID_PREFIX = "original-oid ";
    }
}
