/*
 * Turns command-line arguments into normalized paths, using Platform.GetSymLinkPath when symlinks
 * are processed and Platform.GetPath otherwise. It can also drop paths that another given path
 * already contains.
 */
using System;
using System.Collections.Generic;

using Codice.Client.Common;

namespace Codice.Client.BaseCommands
{
    public class CommandLinePaths
    {
        public static List<string> ReadPaths(
            CommandLineArguments cla,
            bool bProcessSymlinks)
        {
            List<string> result = new List<string>();
            string arg;
            while ((arg = cla.ReadArgument()) != null)
            {
                result.Add(GetPath(arg, bProcessSymlinks));
            }
            return result;
        }

        public static List<string> ReadAndFilterPaths(
            CommandLineArguments cla,
            bool bProcessSymlinks)
        {
            List<string> result = new List<string>();
            string arg;
            while ((arg = cla.ReadArgument()) != null)
            {
                arg = GetPath(arg, bProcessSymlinks);
                result.Add(arg);
            }

            // When ArgumentReadCount reports zero, the list is returned without filtering.
            if (cla.ArgumentReadCount() == 0)
                return result;

            FilterPaths(result);

            return result;
        }

        public static string GetPath(
            string path,
            bool bProcessSymlinks)
        {
            return bProcessSymlinks ? Platform.GetSymLinkPath(path) : Platform.GetPath(path);
        }

        /// <summary>
        /// Sorts in place with PathHelper's path match sorter, then for each entry removes every
        /// later entry that PathHelper.IsContainedOn reports as contained in it. Only later entries
        /// are checked, so the sort order decides which of two related paths survives.
        /// </summary>
        public static void FilterPaths(List<string> paths)
        {
            if (paths.Count == 1)
                return;

            paths.Sort(PathHelper.GetPathMatchSorter());

            for (int i = 0; (i < paths.Count - 1); i++)
            {
                string pathToCheck = paths[i];

                // Walks backwards so RemoveAt does not shift entries still to be checked; removals
                // also shorten the outer loop.
                for (int j = paths.Count - 1; j > i; j--)
                {
                    if (PathHelper.IsContainedOn(paths[j], pathToCheck))
                    {
                        paths.RemoveAt(j);
                    }
                }
            }
        }
    }
}
