using System;
using LibGit2Sharp;
using Codice.LogWrapper;

namespace Codice.Foreign.Git.Lfs
{
    /// <summary>
    ///
    /// This class parses "git lfs" blobs
    /// (see https://github.com/git-lfs/git-lfs/blob/master/docs/spec.md).
    ///
    /// </summary>
    internal static class ParseGitLfsObject
    {
        internal class Result
        {
            internal string Oid;
            internal long Size;
        }

        /// <summary>
        /// Returns null unless the blob looks like an LFS pointer. That means at most 200 bytes, an
        /// "oid sha256:" line ended by '\n', and a numeric "size " value. For example, "oid
        /// sha256:&lt;hash&gt;\nsize 1234\n" gives Size 1234.
        /// </summary>
        internal static Result Parse(Blob blob)
        {
            //note: because regular (text) blobs with only the conventional blob size
            // do not allow to open a file, we need to load them as binary/byte stream, and therefore, we cannot
            // have a size too big; the blob must be both relatively small and point to  small available blob.

            if (blob.Size > GIT_LFS_MAX_SIZE_IN_CHARS)
                return null;

            string content = blob.ContentAsUtf8();
            Result result = new Result();

            // The oid must be followed by '\n', while the size may run to the end of the content.
            result.Oid = GetFieldValue(GIT_LFS_OID_PREFIX, content, true);

            if (string.IsNullOrEmpty(result.Oid))
                return null;

            var blobSize = GetFieldValue(GIT_LFS_SIZE_PREFIX, content, false);

            // A missing size also fails here and logs the same warning.
            if (!long.TryParse(blobSize, out result.Size))
            {
                mLog.WarnFormat("The blob {0} looks like lfs pointer, but it's not. Content:{1}{2}",
                    blob.Id, Environment.NewLine, content);
                return null;
            }

            return result;
        }

        /// <summary>
        /// Returns the text after the first occurrence of prefix, up to the next '\n'. With no '\n'
        /// it returns the rest only when needsEOL is false, otherwise null. A missing prefix gives
        /// null.
        /// </summary>
        static string GetFieldValue(string prefix, string content, bool needsEOL)
        {
            int fieldValuePosition = content.IndexOf(prefix);
            if (fieldValuePosition == -1)
                return null;

            fieldValuePosition += prefix.Length;

            int eolPosition = content.IndexOf(GIT_LFS_EOL_CHAR, fieldValuePosition);

            if (eolPosition == -1)
            {
                if (needsEOL)
                    return null;

                return content.Substring(fieldValuePosition);
            }

            return content.Substring(fieldValuePosition, eolPosition - fieldValuePosition);
        }

        const int GIT_LFS_MAX_SIZE_IN_CHARS = 200;
        const string GIT_LFS_OID_PREFIX = "oid sha256:";
        const string GIT_LFS_SIZE_PREFIX = "size ";
        const char GIT_LFS_EOL_CHAR = '\n';

        static ILog mLog = LogManager.GetLogger("Git");
    }
}
