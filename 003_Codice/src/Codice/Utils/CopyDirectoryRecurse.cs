/*
 * Copies a directory tree into a destination by creating every subdirectory first and then copying
 * every file with overwrite. It checks the cancellation token before each item.
 */
using System;
using System.IO;
using System.Threading;

namespace Codice.Utils
{
    public static class CopyDirectoryRecurse
    {
        public static void Copy(
            String srcDirPath, String dstDirPath, CancellationToken cancellationToken = default(CancellationToken))
        {
            if (!Directory.Exists(dstDirPath))
                Directory.CreateDirectory(dstDirPath);

            // A trailing separator on both paths makes the later prefix replacement work:
            // /a/src/x/f with destination /b maps to /b/x/f.
            if (!EndsWith(srcDirPath, Path.DirectorySeparatorChar))
                srcDirPath += Path.DirectorySeparatorChar;

            if (!EndsWith(dstDirPath, Path.DirectorySeparatorChar))
                dstDirPath += Path.DirectorySeparatorChar;

            String[] dirs = Directory.GetDirectories(srcDirPath, "*", SearchOption.AllDirectories);
            String[] files = Directory.GetFiles(srcDirPath, "*", SearchOption.AllDirectories);

            foreach (String dir in dirs)
            {
                // Cancellation throws OperationCanceledException and leaves in place whatever was
                // already created or copied.
                cancellationToken.ThrowIfCancellationRequested();
                Directory.CreateDirectory(dir.Replace(srcDirPath, dstDirPath));
            }

            foreach (String file in files)
            {
                cancellationToken.ThrowIfCancellationRequested();
                File.Copy(file, file.Replace(srcDirPath, dstDirPath), true);
            }
        }

        private static bool EndsWith(string str, char c)
        {
            return str.EndsWith(c);
        }
    }
}
