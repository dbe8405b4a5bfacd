/*
 * Answers item-attribute questions (directory or file, permissions, binary or not) for paths that
 * exist only as pending import changes, not on disk. Callers register each added change with
 * AddEntry, keyed by the path it produces, and the query methods then look paths up in that map.
 * Any path that was not registered is treated as a directory. Paths use '/' throughout, and
 * content-based binary detection happens only when a data provider was given.
 */
using System;
using System.Collections.Generic;
using System.IO;

using Codice.Client.Common;

namespace Codice.Client.BaseCommands.Import
{
    internal class AttrChecker : ICheckItemAttributes
    {
        /// <summary>
        /// Supplies a file holding an added change's content, so binary detection can inspect the
        /// data instead of relying only on the extension.
        /// </summary>
        internal interface IAddedDataProvider
        {
            string GetContentFile(Commit.Change added);
        }

        IAddedDataProvider mDataProvider;

        /// <summary>
        /// Keyed by the path the change produces: Path for modifications, DstPath for copies and
        /// renames.
        /// </summary>
        Dictionary<string, Commit.Change> mAdded =
            new Dictionary<string, Commit.Change>();

        internal AttrChecker(IAddedDataProvider dataProvider)
        {
            mDataProvider = dataProvider;
        }

        /// <summary>
        /// Dictionary.Add throws on a second change for the same path, so each destination path can
        /// be registered only once. Any change that is not a modification, copy or rename, such as
        /// a delete, throws NotSupportedException.
        /// </summary>
        internal void AddEntry(Commit.Change added)
        {
            if (added is Commit.Modified)
            {
                mAdded.Add(((Commit.Modified)added).Path, added);
            }
            else if (added is ImportCommit.Copied)
            {
                mAdded.Add(((ImportCommit.Copied)added).DstPath, added);
            } 
            else if (added is Commit.Renamed)
            {
                mAdded.Add(((Commit.Renamed)added).DstPath, added);
            } 
            else
            {
                throw new NotSupportedException(string.Format(
                    "Unexpected change type. Change:{0}",
                    added.ToString()));
            }
        }

        public char GetDirectorySeparator()
        {
            return '/';
        }

        /// <summary>
        /// Any path not registered through AddEntry counts as a directory, which is how the parent
        /// directories of added files get reported.
        /// </summary>
        public bool IsDirectory(string path)
        {
            return !mAdded.ContainsKey(path);
        }

        /// <summary>
        /// Returns the change's Chmod only for a registered modification; directories, unknown
        /// paths, copies and renames all yield -1, as does a modification whose Chmod was left at
        /// its default.
        /// </summary>
        public int GetItemFSProtection(string path, bool bIsDir)
        {
            if (bIsDir)
                return UNDEFINED_FSPROTECTION;

            if (!mAdded.ContainsKey(path))
                return UNDEFINED_FSPROTECTION;

            Commit.Change added = mAdded[path];

            if (added is Commit.Modified)
                return ((Commit.Modified)added).Chmod;

            return UNDEFINED_FSPROTECTION;
        }

        public int GetItemFSProtection(FsNode node)
        {
            return node.Protection;
        }

        /// <summary>
        /// For example, ("/a", "b") and ("/a/", "b") both give "/a/b", and an empty side returns
        /// the other side unchanged.
        /// </summary>
        public string PathCombine(string path1, string path2)
        {
            // This uses the same '/' separator this class reports elsewhere.
            if (string.IsNullOrEmpty(path1))
                return path2;

            if (string.IsNullOrEmpty(path2))
                return path1;

            if (path1.EndsWith("/"))
                return path1 + path2;

            return path1 + "/" + path2;
        }

        public string GetFileName(string path)
        {
            // For example, "/dir/file.txt" gives "file.txt"; a path with no '/' is returned whole.
            int i = path.LastIndexOf('/');
            if (i == -1)
                return path;

            return path.Substring(i+1);
        }

        /// <summary>
        /// Falls back to the extension check for unregistered paths, when there is no provider, or
        /// when prediction is off; only otherwise is the content file fetched from the provider.
        /// </summary>
        public bool IsBinary(string path, bool bUseFileTypePredictor)
        {
            if (!mAdded.TryGetValue(path, out Commit.Change added))
                return IsBinaryPath(path);

            if (mDataProvider == null || !bUseFileTypePredictor)
                return IsBinaryPath(path);

            return IsBinaryContent(path, mDataProvider.GetContentFile(added));
        }

        public bool IsSymlink(string path)
        {
            return false;
        }

        bool IsBinaryContent(string path, string contentPath)
        {
            return PredictFileIsBinary.CheckWithPrediction(path, contentPath);
        }

        bool IsBinaryPath(string path)
        {
            return PredictFileIsBinary.CheckFromExtension(path);
        }

        const int UNDEFINED_FSPROTECTION = -1;
    }
}
