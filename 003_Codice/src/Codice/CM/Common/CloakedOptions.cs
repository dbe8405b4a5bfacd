/*
 * Byte-sized flags for cloaked rules; the two options combine, so setting both gives 3.
 */
using System;

namespace Codice.CM.Common
{
    [Flags]
    public enum CloakedOptions : byte
    {
        None = 0,
        WkCloakedRulesFromClient = 1 << 0,
        CaseInsensitiveMatching = 1 << 1
    }
}
