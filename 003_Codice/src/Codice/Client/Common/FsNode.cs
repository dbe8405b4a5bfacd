using System;
using System.Security.Cryptography;
using Codice.Utils;

namespace Codice.Client.Common
{
    /// <summary>
    /// Immutable snapshot of one filesystem entry as returned by a directory read.
    /// </summary>
    public sealed class FsNode
    {
        public readonly bool ReadOnly;
        public readonly bool IsDir;
        public readonly DateTime LastModifiedUtc;
        public readonly string Name;
        public readonly long Size;

        // Protection is the classic Unix style protection mask.
        // It is currently exposed on all platforms, since 'exefile'
        // is an important concept in some corner cases.
        public readonly int Protection;
        public readonly bool IsSymlink;

        /// <summary>
        /// A null name or the empty Missing name both count as missing, so any node with an empty
        /// name is treated as missing too.
        /// </summary>
        public bool IsMissing {
            get {
                return Name == null || Name == Missing.Name;
            }
        }

        public FsNode(
            bool bReadOnly,
            bool bIsDir,
            DateTime lastModifiedUtc,
            string name,
            long size, int protection, bool bIsSymlink)
        {
            ReadOnly = bReadOnly;
            IsDir = bIsDir;
            LastModifiedUtc = lastModifiedUtc;
            Name = name;
            Size = size;
            Protection = protection;
            IsSymlink = bIsSymlink;
        }

        /// <summary>
        /// Shared sentinel for a non-existent node; its timestamp is fixed when the type is first
        /// initialized.
        /// </summary>
        public static readonly FsNode Missing = new FsNode(
            false,
            false,
            DateTime.UtcNow,
            string.Empty,
            0, 0, false);
    }
}
