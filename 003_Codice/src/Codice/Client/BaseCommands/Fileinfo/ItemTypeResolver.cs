/*
 * Turns an item into one of the labels dir, txt, bin, symlink or unknown. Controlled items are
 * labelled from their revision type and private items from the file system.
 */
using Codice.Client.BaseCommands.Config;
using Codice.CM.Common;

namespace Codice.Client.BaseCommands.Fileinfo
{
    internal class ItemTypeResolver
    {
        internal ItemTypeResolver(
            IGlobalConfig globalConfig,
            WorkspaceInfo wkInfo,
            bool bAllowDownloadGlobalConfigFromServer)
        {
            mFileTypeChecker = new FileTypeChecker(
                globalConfig, wkInfo, bAllowDownloadGlobalConfigFromServer);
        }

        internal string GetTypeFromRevisionType(EnumRevisionType type)
        {
            switch (type)
            {
                case EnumRevisionType.enDirectory:
                    return DIR;
                case EnumRevisionType.enTextFile:
                    return TXT;
                case EnumRevisionType.enBinaryFile:
                    return BIN;
                case EnumRevisionType.enSymLink:
                    return SYMLINK;
                default:
                    return UNKNOWN;
            }
        }

        /// <summary>
        /// Directories are checked first. A path that is neither an existing directory nor an
        /// existing file, such as one already removed, is unknown. Only existing files are read for
        /// the binary check, and private items never get symlink.
        /// </summary>
        internal string GetTypeFromPrivateItem(string path)
        {
            if (BaseServices.DirectoryExists(path))
                return DIR;

            if (!BaseServices.FileExists(path))
                return UNKNOWN;

            return mFileTypeChecker.IsBinary(path) ? BIN : TXT;
        }

        const string DIR = "dir";
        const string TXT = "txt";
        const string BIN = "bin";
        const string SYMLINK = "symlink";
        const string UNKNOWN = "unknown";

        readonly FileTypeChecker mFileTypeChecker;
    }
}
