using System.IO;

using Codice.CM.Common;

namespace Codice.Client.BaseCommands.Import
{
    internal static class PredictFileIsBinary
    {
        internal static bool CheckFromExtension(string fullPath)
        {
            FileType type = WellKnownFileTypes.GetFileType(
                GetName(fullPath), GetExtension(fullPath));

            // For the rest of cases, consider it as binary, we won't read the content
            return type != FileType.Text;
        }

        internal static bool CheckWithPrediction(string fullPath, string contentPath)
        {
            FileType type = WellKnownFileTypes.GetFileType(
                GetName(fullPath),
                GetExtension(fullPath));

            //Optimization for files for which we don't really need to inspect the content
            if (type == FileType.Text)
                return false;

            //Optimization for files for which we don't really need to inspect the content
            if (type == FileType.Binary)
                return true;

            //Optimization: We don't need to call the prediction engine if the file is empty
            if (string.IsNullOrEmpty(contentPath))
                return true;

            //Run the engine for the files we don't know based on the extension
            return FileTypePredictor.IsBinary(contentPath);
        }

        /// <summary>
        /// Path.GetFileName can throw on invalid characters in older frameworks, so such paths are
        /// split by hand instead.
        /// </summary>
        static string GetName(string path)
        {
            if (PathHasInvalidChars(path))
                return GetNameFromInvalidPath(path);

            return Path.GetFileName(path);
        }

        static bool PathHasInvalidChars(string path)
        {
            char[] invalidChars = Path.GetInvalidPathChars();

            foreach (char c in invalidChars)
            {
                if (path.Contains(c.ToString()))
                {
                    return true;
                }
            }

            return false;
        }

        static string GetNameFromInvalidPath(string path)
        {
            int pos = GetLastSeparatorPosition(path);

            if (pos == -1)
                return path;

            // The substring keeps the separator itself, so "dir/a.txt" gives "/a.txt". This does
            // not affect the extension.
            return path.Substring(pos);
        }

        static int GetLastSeparatorPosition(string path)
        {
            int pos = path.LastIndexOf(Path.DirectorySeparatorChar);
            if (pos != -1)
                return pos;

            pos = path.LastIndexOf(Path.AltDirectorySeparatorChar);
            if (pos != -1)
                return pos;

            // Falls back to the volume separator, so "C:a.txt" gives ":a.txt".
            return path.LastIndexOf(Path.VolumeSeparatorChar);
        }

        static string GetExtension(string path)
        {
            // Searches the whole path, so for "dir.v2/readme" the result is ".v2/readme", not
            // empty.
            int indexExt = path.LastIndexOf(".");

            if (indexExt == -1)
                return string.Empty;

            return path.Substring(indexExt);
        }
    }
}
