/*
 * Describes an item to preview: the file fed to the generator, a hash identifying its content,
 * whether it is a directory, and the reader that formats its properties. The base class previews a
 * file already on disk, so persisting and disposing do nothing here. Subclasses override them to
 * fetch a temporary copy and delete it afterwards. Equality lets descriptors act as keys in the
 * running and generated preview tables.
 */
using System.IO;

using Codice.CM.Common;

using ImagesGui.ItemPreview.Readers;

namespace ImagesGui.ItemPreview.Descriptors
{
    public class PreviewDescriptor : System.IDisposable
    {
        public string FileSource
        {
            get { return mFileSource; }
            set { mFileSource = value; }
        }

        public HashInfo Hash
        {
            get { return mHash; }
            set { mHash = value; }
        }

        public bool IsDirectory
        {
            get { return mIsDirectory; }
            set { mIsDirectory = value; }
        }

        public PreviewDescriptor(
            string fileSource,
            HashInfo hash,
            bool isDirectory)
        {
            FileSource = fileSource;
            Hash = hash;
            IsDirectory = isDirectory;
        }

        /// <summary>
        /// Subclasses write the file source here before generation. The limit lets them skip large
        /// content.
        /// </summary>
        public virtual void PersistFileSourceOnDisk(long maxSizeToPersist) { }

        public override bool Equals(object obj)
        {
            PreviewDescriptor descriptor = obj as PreviewDescriptor;

            if (descriptor == null)
                return false;

            if (IsDirectory != descriptor.IsDirectory)
                return false;

            // With a hash present, only the directory flag and the hash matter. For example, two
            // descriptors for different paths with the same hash are equal.
            if (!Hash.IsEmpty)
                return Hash.Equals(descriptor.Hash);

            // Only descriptors without a hash, such as workspace directories, are compared by
            // path.
            return FileSource == descriptor.FileSource;
        }

        public override int GetHashCode()
        {
            // Built from the hash alone, in line with Equals, which compares hashes whenever one
            // is present.
            return mHash.GetHashCode();
        }

        public string GetExtension()
        {
            return Path.GetExtension(FileSource);
        }

        public virtual FilePropertiesReader FilePropertiesReader
        {
            set { mFilePropertiesReader = value; }
            get { return mFilePropertiesReader; }
        }

        public virtual void Dispose() { }

        protected string mFileSource;
        protected HashInfo mHash;
        protected bool mIsDirectory;

        /// <summary>
        /// The default reader shows every property of the real file at FileSource.
        /// </summary>
        protected FilePropertiesReader mFilePropertiesReader = new FilePropertiesReader();
    }
}
