/*
 * Flags with one bit per file property, combined with |. FileName is 1, LastAccess is 64, and All
 * sets all seven bits, 127.
 */
using System;

namespace ImagesGui.ItemPreview.Readers
{
    [Flags]
    public enum FileProperties
    {
        None = 0,
        FileName = 1 << 0,
        FullPath = 1 << 1,
        Size = 1 << 2,
        FileAttributes = 1 << 3,
        Created = 1 << 4,
        Modified = 1 << 5,
        LastAccess = 1 << 6,
        All = FileName | FullPath | Size | FileAttributes | Created | Modified | LastAccess
    }
}
