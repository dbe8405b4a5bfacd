/*
 * Serializable table of identifier renames, each entry pairing an old name with a new one.
 */
using System;

namespace Codice.CM.Common
{
    [Serializable]
    public class SEIDTranslationEntry
    {
        public string OldName;
        public string NewName;
    }

    [Serializable]
    public class SEIDTranslationTable
    {
        public SEIDTranslationEntry[] Entries;
    }
}
