/*
 * Deletes a directory tree, first with one recursive Directory.Delete and, if that throws, with a
 * best-effort walk that removes what it can. The walk visits directories breadth-first through a
 * queue, clearing attributes and deleting files, and removes a directory at once when it has no
 * subdirectories and all its files went. Directories it cannot clear yet are pushed on a stack and
 * retried after the walk, deepest first. Reparse points are removed as entries and never entered,
 * so their targets are left alone. Failures of single file or directory deletions are swallowed.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace Codice.Client.BaseCommands
{
    public static class SafeDirectoryDeleteRecursive
    {
        public static void Delete(string directoryPath)
        {
            try
            {
                if (!Directory.Exists(directoryPath))
                    return;

                Directory.Delete(directoryPath, /*recursive*/true);
            }
            catch (Exception)
            {
                // Any failure, including one after part of the tree was removed, falls back to the
                // item-by-item walk.
                SafeDeleteRecursive(directoryPath);
            }
        }

        static void SafeDeleteRecursive(string directoryPath)
        {
            if (!Directory.Exists(directoryPath))
                return;

            Stack<string> dirsToDelete = new Stack<string>();
            Queue<string> dirQueue = new Queue<string>();

            dirQueue.Enqueue(directoryPath);

            while (dirQueue.Count > 0)
            {
                string dir = dirQueue.Dequeue();

                // A single file that cannot be deleted keeps this directory from being removed
                // during the walk.
                bool canDeleteDirectory = true;

                foreach (string file in Directory.GetFiles(dir))
                {
                    if (TryDeleteFile(file))
                        continue;

                    canDeleteDirectory = false;
                }

                string[] subdirs = Directory.GetDirectories(dir);

                // Only a directory with no subdirectories and no remaining files is removed now;
                // on success it is not pushed for a retry.
                if (subdirs.Length == 0 && canDeleteDirectory)
                {
                    if (TryDeleteDir(dir))
                        continue;
                }

                foreach (string subdir in subdirs)
                {
                    // Links are removed themselves and never walked into.
                    if (IsReparsePoint(subdir))
                    {
                        try { Directory.Delete(subdir, /*recursive*/false); }
                        catch { }
                        continue;
                    }

                    dirQueue.Enqueue(subdir);
                }

                // Visit order A, A/B, A/B/C pushes in that order, so the final loop pops C, then
                // B, then A, removing children before their parents.
                dirsToDelete.Push(dir);
            }

            while (dirsToDelete.Count > 0)
                TryDeleteDir(dirsToDelete.Pop());
        }

        static bool TryDeleteDir(string path)
        {
            try
            {
                Directory.Delete(path, /*recursive*/true);
                return true;
            }
            catch (DirectoryNotFoundException)
            {
                // A directory that is already gone counts as deleted.
                return true;
            }
            catch
            {
                return false;
            }
        }

        static bool IsReparsePoint(string path)
        {
            try
            {
                return (File.GetAttributes(path) & FileAttributes.ReparsePoint) != 0;
            }
            catch
            {
                // If the attributes cannot be read, the entry is treated as a link, so it is not
                // walked into and only a non-recursive delete is tried.
                return true;
            }
        }

        static bool TryDeleteFile(string path)
        {
            try
            {
                // Resetting attributes clears flags such as read-only that would make File.Delete
                // fail.
                File.SetAttributes(path, FileAttributes.Normal);
                File.Delete(path);
                return true;
            }
            catch (FileNotFoundException)
            {
                // A file that is already gone counts as deleted.
                return true;
            }
            catch
            {
                return false;
            }
        }
    }
}
