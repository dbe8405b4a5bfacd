/*
 * Describes deleting a path, reported as a directory or a file deletion according to the flag
 * given at construction, with -1 passed as the protection value.
 */
using System;

namespace Codice.Foreign
{
    public class ForeignChangeDelete : ForeignChange
    {
        /// <summary>
        /// Treats the path as a file deletion.
        /// </summary>
        public ForeignChangeDelete(string path)
            : this(path, false)
        { }

        public ForeignChangeDelete(string path, bool bIsFolder)
            : base(path, -1)
        {
            mbIsFolder = bIsFolder;
        }

        public override ForeignChangeType Type
        {
            get
            {
                if (mbIsFolder) return ForeignChangeType.DeleteDirectory;

                return ForeignChangeType.DeleteFile;
            }
        }
        private bool mbIsFolder = false;
    }
}
