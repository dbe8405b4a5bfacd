/*
 * Records the last edit of a virtual file at the given UTC time.
 */
using System;

namespace VcsTray.Vfs.Writable.Virtual
{
    internal interface IVirtualFileLastEdit
    {
        void Update(DateTime utcNow);
    }
}
