/*
 * Parse splits the base name from the modifiers at the first '+' and swaps a legacy base name for
 * its base and modifier letters. It reads the base with a case-insensitive Enum.TryParse and hands
 * the letters to ParseModifiers, which ORs flags into the same Result. An unknown base leaves Type
 * at Unspecified, unknown letters are skipped, and TypeStoredRevs stays 0 unless 'S' is followed
 * by digits.
 */
using System;
using System.Collections.Generic;

namespace Codice.Foreign.P4.Tasks.CommandLine
{
    /// <summary>
    /// Reads a file type as fstat prints it, a base name and the modifiers after "+", for example
    /// "text+Sx" or "binary+S5". The old names that carry a modifier in the base name
    /// ("xtext", "kxtext", ...) are read as their base type with that modifier.
    /// </summary>
    internal static class ParseFStatHeadType
    {
        internal class Result
        {
            internal P4BaseFileType Type;
            internal P4FileTypeModifier TypeModifiers;
            internal int TypeStoredRevs;
        }

        internal static Result Parse(string fileType)
        {
            Result result = new Result();

            // Trimming first keeps surrounding whitespace from defeating the legacy lookup and the
            // enum parse.
            string baseType = fileType.Trim();
            string modifiers = string.Empty;

            int plusIndex = baseType.IndexOf('+');
            if (plusIndex >= 0)
            {
                modifiers = baseType.Substring(plusIndex + 1);
                baseType = baseType.Substring(0, plusIndex);
            }

            string[] legacyType;
            // This lookup is case-sensitive, unlike the enum parse. Example: "kxtext+S" becomes
            // base "text" with modifiers "kx" + "S" = "kxS", giving KeywordsAll, Exec and
            // HeadrevOnly.
            if (mLegacyTypes.TryGetValue(baseType, out legacyType))
            {
                baseType = legacyType[0];
                modifiers = legacyType[1] + modifiers;
            }

            P4BaseFileType type;
            if (Enum.TryParse(baseType, true, out type))
                result.Type = type;

            ParseModifiers(modifiers, result);

            return result;
        }

        static void ParseModifiers(string modifiers, Result result)
        {
            // Example "koS3w": 'k' then 'o' sets KeywordsLimited and skips the 'o'; 'S' with "3"
            // sets NRevsOnly and TypeStoredRevs 3; 'w' sets Writable.
            for (int i = 0; i < modifiers.Length; i++)
            {
                switch (modifiers[i])
                {
                    case 'm': result.TypeModifiers |= P4FileTypeModifier.ModTime; break;
                    case 'w': result.TypeModifiers |= P4FileTypeModifier.Writable; break;
                    case 'x': result.TypeModifiers |= P4FileTypeModifier.Exec; break;
                    case 'l': result.TypeModifiers |= P4FileTypeModifier.ExclusiveOpen; break;
                    case 'C': result.TypeModifiers |= P4FileTypeModifier.CompressedFiles; break;
                    case 'D': result.TypeModifiers |= P4FileTypeModifier.RCSDeltaFiles; break;
                    case 'F': result.TypeModifiers |= P4FileTypeModifier.FullRevisions; break;
                    case 'X': result.TypeModifiers |= P4FileTypeModifier.ArchiveTrigger; break;
                    case 'k':
                        // A 'k' not followed by 'o' is KeywordsAll, as in legacy "kx"; for "ko",
                        // i++ consumes the 'o' so it isn't read again.
                        if (i + 1 < modifiers.Length && modifiers[i + 1] == 'o')
                        {
                            result.TypeModifiers |= P4FileTypeModifier.KeywordsLimited;
                            i++;
                            break;
                        }
                        result.TypeModifiers |= P4FileTypeModifier.KeywordsAll;
                        break;
                    case 'S':
                        int start = i + 1;
                        int end = start;
                        // Collects the run of digits after 'S'; an empty run means HeadrevOnly.
                        while (end < modifiers.Length && char.IsDigit(modifiers[end]))
                            end++;

                        if (end == start)
                        {
                            result.TypeModifiers |= P4FileTypeModifier.HeadrevOnly;
                            break;
                        }

                        result.TypeModifiers |= P4FileTypeModifier.NRevsOnly;
                        // A digit run too large for int makes int.Parse throw.
                        result.TypeStoredRevs = int.Parse(modifiers.Substring(start, end - start));
                        // i is left on the last digit, so the loop's i++ steps past the number.
                        i = end - 1;
                        break;
                }
            }
        }

        /// <summary>
        /// The second element goes before any letters written after '+', so "xtext+k" yields the
        /// modifiers "xk".
        /// </summary>
        static readonly Dictionary<string, string[]> mLegacyTypes =
            new Dictionary<string, string[]>()
            {
                { "xtext", new string[] { "text", "x" } },
                { "ktext", new string[] { "text", "k" } },
                { "kxtext", new string[] { "text", "kx" } },
                { "ctext", new string[] { "text", "C" } },
                { "cxtext", new string[] { "text", "Cx" } },
                { "xbinary", new string[] { "binary", "x" } },
                { "ubinary", new string[] { "binary", "F" } },
                { "xunicode", new string[] { "unicode", "x" } },
                { "xutf16", new string[] { "utf16", "x" } }
            };
    }
}
