/*
 * Builds an in-memory tree of foreign repository entries, each with a name, a mode and an optional
 * hash that must have the Git SHA string length when given. Children are added one at a time to a
 * list created on the first add, so leaf nodes hold null. Blob nodes add a disk path and no hash,
 * and link nodes add a target URL. Sorting orders children by name, with a slash appended to
 * directories.
 */
using System;
using System.Collections.Generic;

namespace Codice.Foreign
{
    public class TreeForeignNode
    {
        public string Revision { get { return mRevision; } }
        public string Name { get { return mName; } }
        public Mode Type { get { return mMode; } }
        public bool IsReference { get { return mbIsReference; } }
        public bool IsDirectory { get { return mMode == Mode.Directory; } }
        public bool IsSymlink { get { return mMode == Mode.Symlink; } }
        public bool IsExecutableFile { get { return mMode == Mode.ExecutableFile; } }
        public bool IsFile
        {
            get
            {
                // Three modes count as files; symlinks and links do not.
                return mMode == Mode.ExecutableFile || mMode == Mode.NonExecutableFile || mMode == Mode.NonExecutableGroupWritableFile;
            }
        }

        public bool IsLink { get { return mMode == Mode.Link; } }

        public int ChildrenCount
        {
            get
            {
                return mChildren == null ?
                    0 : mChildren.Count;
            }
        }

        /// <summary>
        /// Null, not an empty sequence, when no child was ever added, so check ChildrenCount first,
        /// as GetChildByName does.
        /// </summary>
        public IEnumerable<TreeForeignNode> Children
        {
            get { return mChildren; }
        }

        public enum Mode
        {
            Directory,
            Symlink,
            ExecutableFile,
            NonExecutableFile,
            NonExecutableGroupWritableFile,
            Link
        }

        public TreeForeignNode(
            string rev,
            string name,
            Mode type,
            bool bIsReference)
        {
            // A null hash is allowed, and TreeForeignBlob relies on this; any other value must be
            // exactly the SHA string length or construction throws.
            if (rev != null)
            {
                if (rev.Length != GitConstants.SHA_STRING_LENGTH)
                    throw new Exception("the sha is not valid");
            }

            mName = name;
            mRevision = rev;
            mbIsReference = bIsReference;
            mMode = type;
        }

        public void AddChild(TreeForeignNode child)
        {
            if (mChildren == null)
                mChildren = new List<TreeForeignNode>();

            mChildren.Add(child);
        }

        public TreeForeignNode GetChildByName(string name)
        {
            if (ChildrenCount == 0)
                return null;

            foreach (TreeForeignNode child in Children)
            {
                // Linear scan with ordinal, case-sensitive equality that returns the first match
                // when names repeat.
                if (child.Name == name)
                    return child;
            }

            return null;
        }

        internal void AddChildren(TreeForeignNode source)
        {
            // Shares the source's list instead of copying it, so later adds or removals through
            // either node affect both.
            mChildren = source.mChildren;
        }

        public bool RemoveChild(TreeForeignNode child)
        {
            if (mChildren == null)
                return false;

            return mChildren.Remove(child);
        }

        public void SortChildren()
        {
            // Requires at least one earlier child add, because the list is created only then.
            mChildren.Sort(new ForeignNodeComparator());
        }

        class ForeignNodeComparator : IComparer<TreeForeignNode>
        {
            public int Compare(TreeForeignNode x, TreeForeignNode y)
            {
                // Appending a slash makes a directory sort as if its name ended in '/', so
                // directory "a" becomes "a/" and sorts after file "a.txt", because '.' is below
                // '/'.
                string xName = x.IsDirectory ?
                    x.Name + "/" : x.Name;

                string yName = y.IsDirectory ?
                    y.Name + "/" : y.Name;

                return string.Compare(
                    xName, yName, StringComparison.Ordinal);
            }
        }

        internal void UpdateRevision(string rev)
        {
            // Same length check as the constructor, but null is not allowed here.
            if (rev.Length != GitConstants.SHA_STRING_LENGTH)
                throw new Exception("the sha is not valid");

            mRevision = rev;
        }

        string mRevision;
        string mName;
        bool mbIsReference;
        Mode mMode;
        List<TreeForeignNode> mChildren;
    }

    public class TreeForeignBlob : TreeForeignNode
    {
        public string DiskPath { get { return mDiskPath; } }

        public TreeForeignBlob(
            string name,
            Mode type,
            string diskPath)
            : base(null, name, type, false)
        {
            // Content is referenced by disk path, and the hash starts null.
            mDiskPath = diskPath;
        }

        string mDiskPath;
    }

    public class TreeForeignXlink : TreeForeignNode
    {
        public string TargetUrl { get { return mTargetUrl; } }

        public TreeForeignXlink(
            string targetRevision,
            string name,
            string targetUrl)
            : base(targetRevision, name, Mode.Link, false)
        {
            // Uses the Link mode and takes the target revision as the node hash, so a non-null
            // target revision must also pass the SHA length check.
            mTargetUrl = targetUrl;
        }

        internal void UpdateTargetUrl(string url)
        {
            mTargetUrl = url;
        }

        string mTargetUrl;
    }
}
