/*
 * Works out, from two paths given for a move or rename, which path is the source, what the
 * destination is, and whether the operation is a rename. Both paths are split into component
 * arrays from the root down, using the command's GetParentPath. Equal-depth paths go to one
 * comparison routine and different-depth paths to another; each builds the two effective paths.
 * The injected "is controlled" delegate then decides which path is the source. The injected
 * "directory exists" delegate is used to probe which intermediate directories exist on disk.
 */
using System;
using System.Collections.Generic;
using System.IO;

using Codice.Client.Commands;
using Codice.Client.Commands.WkTree;
using Codice.Client.Common;

namespace Codice.Client.BaseCommands
{
    public class MoveRenameDetector : IMoveRenameDetector
    {
        #region Constructors

        public MoveRenameDetector(
            IsControlledDelegate controlled,
            DirectoryExistsDelegate directory)
        {
            mControlledMethod = controlled;
            mDirectoryExistsMethod = directory;
        }

        #endregion

        #region IMoveRenameDetector Members

        /// <summary>
        /// Rename results use the other path as the destination itself, while move results use its
        /// parent. The input flag is overwritten in every case except identical equal-depth
        /// component lists, where it keeps the caller's value.
        /// </summary>
        public void CalculateSourceAndDestinationRealPath(
            IBaseCommands cmd, 
            string file1, string file2, 
            ref string source, ref string destination,
            ref bool IsRenameOperation)
        {
            file1 = PathHelper.RemoveLastSlash(file1, Path.DirectorySeparatorChar);
            file2 = PathHelper.RemoveLastSlash(file2, Path.DirectorySeparatorChar);

            string[] list1 = GetListFromPath(cmd, file1);
            string[] list2 = GetListFromPath(cmd, file2);

            string firstPath = string.Empty;
            string secondPath = string.Empty;

            if (list1.Length == list2.Length)
            {
                CalculateSourceAndDestinationSameLength(
                    list1, list2,
                    ref firstPath, ref secondPath, ref IsRenameOperation);
            }
            else
            {
                CalculateSourceAndDestinationDifferentLength(list1, list2, ref firstPath, ref secondPath);

                IsRenameOperation = false;
            }

            // Whichever effective path is controlled becomes the source; if the first is not, the
            // second is taken as the source without being checked.
            if (mControlledMethod(firstPath))
            {
                source = firstPath;

                if (IsRenameOperation)
                {
                    destination = secondPath;
                    return;
                }

                destination = cmd.GetParentPath(secondPath);
            }
            else
            {
                source = secondPath;

                if (IsRenameOperation)
                {
                    destination = firstPath;
                    return;
                }

                destination = cmd.GetParentPath(firstPath);
            }
        }

        #endregion

        #region private methods

        /// <summary>
        /// Rebuilds a path from the start of the list up to and including the first component equal
        /// to name. If no component matches, for example when name is empty, it returns the full
        /// path.
        /// </summary>
        string ConcatUntilName(string[] list, string name)
        {
            string result = string.Empty;

            foreach (string str in list)
            {
                result = CombinePath(result, str);

                if (str.Equals(name))
                    break;
            }

            return result;
        }

        /// <summary>
        /// When the last names differ, the full paths are a rename. Otherwise the first differing
        /// component decides. If either prefix up to it is not an existing directory, it is a
        /// rename of those prefixes. If the next level exists in both, the full paths are a move;
        /// otherwise the next-level paths are. For example, R\a\x\f and R\b\x\f differ at "a"/"b",
        /// and if R\a\x and R\b\x both exist, both full paths are used.
        /// </summary>
        void CalculateSourceAndDestinationSameLength(
            string[] list1, string[] list2, 
            ref string firstPath, ref string secondPath,
            ref bool IsRenameOperation)
        {
            string lastFirstDir = list1[list1.Length - 1];
            string lastSecondDir = list2[list2.Length - 1];

            if (!lastFirstDir.Equals(lastSecondDir))
            {
                firstPath = BuildPath(list1);
                secondPath = BuildPath(list2);

                IsRenameOperation = true;
                return;
            }

            for (int i = 0; i < list1.Length; i++)
            {
                firstPath = CombinePath(firstPath, list1[i]);
                secondPath = CombinePath(secondPath, list2[i]);

                if (!list1[i].Equals(list2[i]))
                {
                    if (!mDirectoryExistsMethod(firstPath) ||
                        !mDirectoryExistsMethod(secondPath))
                    {
                        IsRenameOperation = true;
                        return;
                    }

                    // Index i + 1 is always valid here, because the last components are equal, so
                    // a differing index is never the last one.
                    string nextFirstPath = CombinePath(firstPath, list1[i + 1]);

                    string nextSecondPath = CombinePath(secondPath, list2[i + 1]);

                    if (mDirectoryExistsMethod(nextFirstPath) && 
                        mDirectoryExistsMethod(nextSecondPath))
                    {
                        firstPath = ConcatUntilName(list1, lastFirstDir);
                        secondPath = ConcatUntilName(list2, lastSecondDir);

                        IsRenameOperation = false;
                        return;
                    }

                    firstPath = nextFirstPath;
                    secondPath = nextSecondPath;

                    IsRenameOperation = false;
                    return;
                }
            }
        }

        /// <summary>
        /// The first effective path is always built from the shorter list and the second from the
        /// longer, whichever argument each came from.
        /// </summary>
        void CalculateSourceAndDestinationDifferentLength(
            string[] list1, string[] list2, ref string firstPath, ref string secondPath)
        {
            string[] longList = null;
            string[] shortList = null;

            if (list1.Length >= list2.Length)
            {
                longList = list1;
                shortList = list2;
            }
            else
            {
                longList = list2;
                shortList = list1;                
            }

            // When every intermediate directory of both paths exists, the full paths are used as
            // they are.
            if (ExistsAllDirectories(shortList) && ExistsAllDirectories(longList))
            {
                firstPath = ConcatUntilName(shortList,  shortList[shortList.Length - 1]);
                secondPath = ConcatUntilName(longList, longList[longList.Length - 1]);
                return;
            }

            string movedItem = GetMovedItem(shortList, longList);

            // Both paths are cut at the moved item. For example, with R\a\f and R\a\d\f, the moved
            // item is "f", so both stay whole and the destination becomes the parent of the other
            // path.
            firstPath = ConcatUntilName(list1, movedItem);
            secondPath = ConcatUntilName(list2, movedItem);
        }

        string BuildPath(string [] list)
        {
            string path = string.Empty;

            foreach (string str in list)
            {
                path = CombinePath(path, str);
            }

            return path;
        }

        /// <summary>
        /// Checks every prefix from the first two components up to, but not including, the full
        /// path. It needs at least two components, and a two-component list returns true without
        /// checking anything.
        /// </summary>
        bool ExistsAllDirectories(string[] list)
        {
            string path = CombinePath(list[0], list[1]);

            for (int i = 2; i < list.Length; i++)
            {
                if (!mDirectoryExistsMethod(path))
                    return false;

                path = CombinePath(path, list[i]);
            }

            return true;
        }

        /// <summary>
        /// Pairs components of the short list with the long list from their second-to-last entries
        /// backwards and returns the item after the first mismatch. For example, short R,a,f and
        /// long R,a,d,f compare "a" with "d" and return "f". If no mismatch is found, it returns an
        /// empty string.
        /// </summary>
        string GetMovedItem(string[] shortlist, string[] longlist)
        {
            string movedItem = shortlist[shortlist.Length - 1];
            int index = longlist.Length - 2;

            for (int i = shortlist.Length - 2; i >= 0; i--)
            {
                if (!shortlist[i].Equals(longlist[index]))
                    return movedItem;

                movedItem = shortlist[i];
                index--;
            }

            return string.Empty;
        }

        /// <summary>
        /// Avoids doubling the separator when the left part already ends with one, as a root
        /// component does.
        /// </summary>
        string CombinePath(string path1, string path2)
        {
            if (path1 == string.Empty)
                return path2;

            if (path1[path1.Length - 1] == Path.DirectorySeparatorChar)
                return path1 + path2;

            return path1 + Path.DirectorySeparatorChar + path2;
        }

        /// <summary>
        /// Walks up with GetParentPath until it returns an empty string, which must eventually
        /// happen, then reverses the list so the root comes first.
        /// </summary>
        string[] GetListFromPath(IBaseCommands cmd, string path)
        {
            List<string> list = new List<string>();
            string currentParent = path;

            do
            {
                list.Add(GetFileName(currentParent));
                currentParent = cmd.GetParentPath(currentParent);
            }
            while (currentParent != string.Empty);

            list.Reverse();

            return list.ToArray();
        }

        string GetFileName(string path)
        {
            string fileName = Path.GetFileName(path);

            // Path.GetFileName gives an empty string for a root, so the root path itself becomes
            // the first component.
            if (fileName == string.Empty)
                fileName = path;

            return fileName;
        }

        #endregion

        /// <summary>
        /// Both delegates are supplied once by the constructor and called on every detection; this
        /// one decides which path is the source.
        /// </summary>
        IsControlledDelegate mControlledMethod;
        DirectoryExistsDelegate mDirectoryExistsMethod;
    }
}
