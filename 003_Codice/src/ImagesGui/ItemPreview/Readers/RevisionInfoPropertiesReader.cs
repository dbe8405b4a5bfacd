/*
 * Reports a fixed item name and byte length instead of those of the file it reads, so a temporary
 * copy shows the revision's name and size. Dates and attributes still come from the file itself.
 */
using System.IO;

namespace ImagesGui.ItemPreview.Readers
{
    public class RevisionInfoPropertiesReader : FilePropertiesReader
    {
        public RevisionInfoPropertiesReader(string fileName, long fileLength, FileProperties flags)
            : base(flags)
        {
            mFileName = fileName;
            mFileLength = fileLength;
        }

        protected override string GetFileName(string fileFullPath)
        {
            return mFileName;
        }

        protected override long GetFileLengthInBytes(FileInfo fileInfo)
        {
            // The FileInfo is ignored, so an empty placeholder still reports the recorded revision
            // size.
            return mFileLength;
        }

        string mFileName;
        long mFileLength;
    }
}
