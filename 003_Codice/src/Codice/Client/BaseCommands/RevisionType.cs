/*
 * Works out a path's revision type, letting a file type checker override the type of files with
 * Binary or Text.
 */
using System.IO;

using Codice.CM.Common;

namespace Codice.Client.BaseCommands
{
    internal static class RevisionType
    {
        internal static EnumRevisionType GetType(
            string path, EnumRevisionType revType, FileTypeChecker fileTypeChecker)
        {
            // Directories and symlinks keep their type, and a null checker or any other match
            // returns revType unchanged.
            if (revType == EnumRevisionType.enDirectory ||
                revType == EnumRevisionType.enSymLink)
                return revType;

            if (fileTypeChecker == null)
                return revType;

            FileType matchedFileType = fileTypeChecker.GetMatchedType(
                path, Path.GetFileName(path), Path.GetExtension(path));

            switch (matchedFileType)
            {
                case FileType.Binary:
                    return EnumRevisionType.enBinaryFile;
                case FileType.Text:
                    return EnumRevisionType.enTextFile;
            }

            return revType;
        }
    }
}
