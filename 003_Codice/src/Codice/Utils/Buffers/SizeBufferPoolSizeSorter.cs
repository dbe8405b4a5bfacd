/*
 * Orders pools by ascending Size, which GetConfig and GetStats use to print their rows from
 * smallest to largest.
 */
using System;
using System.Collections.Generic;

namespace Codice.Utils.Buffers
{
    public class SizeBufferPoolSizeSorter : IComparer<SizeBufferPool>
    {
        public int Compare(SizeBufferPool x, SizeBufferPool y)
        {
            return x.Size.CompareTo(y.Size);
        }

        public static readonly SizeBufferPoolSizeSorter Default = new SizeBufferPoolSizeSorter();
    }
}
