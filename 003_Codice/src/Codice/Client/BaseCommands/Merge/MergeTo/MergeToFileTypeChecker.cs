/*
 * Decides whether a file revision is merged as text or binary by checking the configured file-type
 * rules against a path. When a workspace is known, the repository path is mapped into it. A rule
 * match can switch between text and binary, and every other revision type passes through
 * unchanged.
 */
using System.IO;

using Codice.Client.BaseCommands.Config;
using Codice.Client.Common;
using Codice.CM.Common;

namespace Codice.Client.BaseCommands.Merge.MergeTo
{
    public class MergeToFileTypeChecker
    {
        readonly string mWkPah;
        readonly FileTypeChecker mFileTypeChecker;

        public MergeToFileTypeChecker(
            WorkspaceInfo currenWkInfo,
            bool bAllowDownloadGlobalConfigFromServer)
        {
            // Without a workspace the path stays null, and GetFileType then matches rules against
            // the raw repository path.
            mWkPah = currenWkInfo == null ? null : currenWkInfo.ClientPath;
            mFileTypeChecker = new FileTypeChecker(
                GlobalConfig.Instance,
                currenWkInfo,
                bAllowDownloadGlobalConfigFromServer);
        }

        internal EnumRevisionType GetFileType(string cmPath, EnumRevisionType revType)
        {
            // Only text and binary revisions can be reclassified. Directories and any other types
            // are returned untouched.
            if (revType != EnumRevisionType.enBinaryFile &&
                revType != EnumRevisionType.enTextFile)
            {
                return revType;
            }

            // If in the source of the merge there is no workspace we can calculate
            // a path to check the filetype, it can be still from another workspace
            string path = mWkPah == null ?
                cmPath :
                WorkspacePath.GetWorkspacePathFromCmPath(
                    mWkPah, cmPath, Path.DirectorySeparatorChar);

            // Rules are matched on the full path, the file name and the extension.
            FileType fileType = mFileTypeChecker.GetMatchedType(
                path, Path.GetFileName(path), Path.GetExtension(path));

            switch (fileType)
            {
                case FileType.Binary:
                    return EnumRevisionType.enBinaryFile;

                case FileType.Text:
                    return EnumRevisionType.enTextFile;
            }

            // When the rules match neither binary nor text, the revision's own type is kept.
            return revType;
        }
    }
}
