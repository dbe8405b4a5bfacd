/*
 * Formats the properties of a file or directory as "Label: value" entries joined by newlines, with
 * labels from ImagesLocalization. A flag set chosen at construction decides which properties
 * appear, and the default shows them all. Directories offer only the name, the full path and a
 * localized directory marker as attributes. Files offer name, full path, size, creation,
 * modification, last access and attributes, read from the file system. The name and byte length
 * pass through virtual hooks so subclasses can report values other than those of the file actually
 * read.
 */
using System.IO;
using System.Text;
using Codice.Client.BaseCommands;

namespace ImagesGui.ItemPreview.Readers
{
    public class FilePropertiesReader
    {
        public FilePropertiesReader()
        {
            // All turns on every property.
            mFlags = FileProperties.All;
        }

        /// <summary>
        /// Use this constructor when you need to print some properties and there is no need to show all of them.
        /// For making a Flag use: Flags = FileProperties.FileName | FileProperties.FileAttributes;
        /// </summary>
        /// <param name="flags">The flags</param>
        public FilePropertiesReader(FileProperties flags)
        {
            mFlags = flags;
        }

        public string GetFileSystemEntryProperties(string fullPath, bool isDirectory)
        {
            // The caller decides whether the path is a directory, and the path is not checked.
            if (isDirectory)
            {
                return GetDirectoryProperties(fullPath);
            }

            return GetFileProperties(fullPath);
        }

        /// <summary>
        /// Default hook: the last segment of the path.
        /// </summary>
        protected virtual string GetFileName(string filefullPath)
        {
            return Path.GetFileName(filefullPath);
        }

        /// <summary>
        /// Default hook: the real file length.
        /// </summary>
        protected virtual long GetFileLengthInBytes(FileInfo fileInfo)
        {
            return fileInfo.Length;
        }

        /// <summary>
        /// Built from the path string alone, without touching the disk. Name and full path are each
        /// followed by a newline, so the layout differs from the file case.
        /// </summary>
        string GetDirectoryProperties(string dirFullPath)
        {
            StringBuilder builder = new StringBuilder();

            if (IsFlagActive(FileProperties.FileName))
            {
                AppendProperty(builder,
                    ImagesLocalization.GetString(ImagesLocalization.Name.FsPropertiesName),
                    GetFileName(dirFullPath));

                AddNewLine(builder);
            }

            if (IsFlagActive(FileProperties.FullPath))
            {
                AppendProperty(builder,
                    ImagesLocalization.GetString(ImagesLocalization.Name.FsPropertiesFullPath),
                    dirFullPath);

                AddNewLine(builder);
            }

            if (IsFlagActive(FileProperties.FileAttributes))
            {
                AppendProperty(builder,
                    ImagesLocalization.GetString(ImagesLocalization.Name.FsPropertiesAttributes),
                    ImagesLocalization.GetString(ImagesLocalization.Name.FsPropertiesDirectory));
            }

            return builder.ToString();
        }

        string GetFileProperties(string fileFullPath)
        {
            // FileInfo does not throw for a missing file. Exists is then false and the result is
            // an empty string.
            FileInfo fileInfo = new FileInfo(fileFullPath);

            StringBuilder builder = new StringBuilder();

            // A newline is added before each entry except the first one shown, leaving no leading
            // or trailing newline. For example, Name and Size give "Name: logo.png", a newline,
            // then the size entry.
            bool isFirstFlag = true;

            if (fileInfo.Exists)
            {
                if (IsFlagActive(FileProperties.FileName))
                {
                    isFirstFlag = false;
                    AppendProperty(builder,
                        ImagesLocalization.GetString(ImagesLocalization.Name.FsPropertiesName),
                        GetFileName(fileFullPath));
                }

                if (IsFlagActive(FileProperties.FullPath))
                {
                    if (!isFirstFlag)
                        AddNewLine(builder);

                    isFirstFlag = false;
                    AppendProperty(builder,
                        ImagesLocalization.GetString(ImagesLocalization.Name.FsPropertiesFullPath),
                        fileFullPath);
                }

                if (IsFlagActive(FileProperties.Size))
                {
                    if (!isFirstFlag)
                        AddNewLine(builder);

                    isFirstFlag = false;
                    AppendProperty(builder,
                        ImagesLocalization.GetString(ImagesLocalization.Name.FsPropertiesSize),
                        BaseServices.GetFileSizeStr(GetFileLengthInBytes(fileInfo)));
                }

                if (IsFlagActive(FileProperties.Created))
                {
                    if (!isFirstFlag)
                        AddNewLine(builder);

                    isFirstFlag = false;
                    AppendProperty(builder,
                        ImagesLocalization.GetString(ImagesLocalization.Name.FsPropertiesCreated),
                        fileInfo.CreationTime.ToString());
                }

                if (IsFlagActive(FileProperties.Modified))
                {
                    if (!isFirstFlag)
                        AddNewLine(builder);

                    isFirstFlag = false;
                    AppendProperty(builder,
                        ImagesLocalization.GetString(ImagesLocalization.Name.FsPropertiesModified),
                        fileInfo.LastWriteTime.ToString());
                }

                if (IsFlagActive(FileProperties.LastAccess))
                {
                    if (!isFirstFlag)
                        AddNewLine(builder);

                    isFirstFlag = false;
                    AppendProperty(builder,
                        ImagesLocalization.GetString(ImagesLocalization.Name.FsPropertiesLastAccess),
                        fileInfo.LastAccessTime.ToString());
                }

                if (IsFlagActive(FileProperties.FileAttributes))
                {
                    if (!isFirstFlag)
                        AddNewLine(builder);

                    isFirstFlag = false;
                    AppendProperty(builder,
                        ImagesLocalization.GetString(ImagesLocalization.Name.FsPropertiesFileAttributes),
                        fileInfo.Attributes.ToString());
                }
            }

            return builder.ToString();
        }

        void AppendProperty(StringBuilder builder, string propertyName, string propertyValue)
        {
            // For example, "Name: logo.png".
            builder.AppendFormat("{0}: {1}", propertyName, propertyValue);
        }

        void AddNewLine(StringBuilder builder)
        {
            builder.Append(System.Environment.NewLine);
        }

        bool IsFlagActive(FileProperties property)
        {
            // Every bit of the given property must be set in the flags.
            return (property & mFlags) == property;
        }

        FileProperties mFlags;
    }
}
