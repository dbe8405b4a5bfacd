/*
 * Expands a command-line path argument into a flat list of paths. An argument that does not
 * resolve, or that is not a directory, is added as given. A directory is walked depth-first, and
 * each directory and file is appended, each directory before its contents.
 */
using System;
using System.Collections.Generic;
using System.IO;

using Codice.LogWrapper;

namespace Codice.Client.Common
{
    public static class GetPathsFromArgument
    {
        /// <summary>
        /// pathsFound is only appended to, never cleared, so the caller can collect the results of
        /// several arguments in one list.
        /// </summary>
        public static void ByRecursion(string argument, bool bResolveSymlinks, List<string>pathsFound)
        {
            string fullPath = string.Empty;
            try
            {
                fullPath = Path.GetFullPath(Path.Combine(CurrentDirectory.Get(), argument));
            }
            catch (Exception)
            {
                // On failure fullPath stays empty, which sends the raw argument to the list below.
                mLog.WarnFormat("Could not determine full path for argument '{0}'. No recursion will be performed.", argument);
            }

            if (fullPath == string.Empty || !Directory.Exists(fullPath))
            {
                pathsFound.Add(argument);
                return;
            }
            RecurseIntoDir(fullPath, bResolveSymlinks, pathsFound);
        }

        private static void RecurseIntoDir(string dir, bool bResolveSymlinks, List<string> pathsFound)
        {
            // Without symlink resolution, a linked directory is recorded as a leaf and not
            // entered. With resolution, dir is passed by reference and may be replaced by its
            // target before the walk continues.
            if (Platform.IsSymlink(dir))
            {
                if (!bResolveSymlinks)
                {
                    pathsFound.Add(dir);
                    return;
                }
                Platform.TryResolveSymlinkFinalPath(ref dir);
            }

            pathsFound.Add(dir);

            FsReader reader = new FsReader();

            var nodes = reader.GetNodes(dir);
            // A null listing still leaves the directory itself recorded, because it was added
            // above.
            if (nodes == null)
                return;

            foreach (FsNode node in nodes)
            {
                // Child paths are built from dir after any symlink resolution, so they point under
                // the resolved location.
                string sub = Path.Combine(dir, node.Name);
                if (node.IsDir)
                    RecurseIntoDir(sub, bResolveSymlinks, pathsFound);
                else
                    pathsFound.Add(sub);
            }
        }

        private static readonly ILog mLog = LogManager.GetLogger("GetPathsFromArgument");
    }
}
