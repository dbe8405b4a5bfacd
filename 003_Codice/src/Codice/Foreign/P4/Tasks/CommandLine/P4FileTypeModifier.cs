/*
 * Bit flags that ParseFStatHeadType sets from modifier letters: 'k' gives KeywordsAll, 'ko'
 * KeywordsLimited, 'S' HeadrevOnly and 'S5' NRevsOnly.
 */
using System;

namespace Codice.Foreign.P4.Tasks.CommandLine
{
    [Flags]
    public enum P4FileTypeModifier
    {
        None = 0x0000,
        ModTime = 0x0001,
        Writable = 0x0002,
        Exec = 0x0004,
        KeywordsAll = 0x0008,
        KeywordsLimited = 0x0010,
        ExclusiveOpen = 0x0020,
        CompressedFiles = 0x0040,
        RCSDeltaFiles = 0x0080,
        FullRevisions = 0x0100,
        HeadrevOnly = 0x0200,
        NRevsOnly = 0x0400,
        ArchiveTrigger = 0x0800
    }
}
