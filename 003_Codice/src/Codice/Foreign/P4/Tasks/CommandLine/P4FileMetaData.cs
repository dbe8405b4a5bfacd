/*
 * Describes one depot file as reported by the server. ToString renders its head file type in p4
 * type notation: the base type name in lower case, then a + and one letter per modifier flag.
 */
namespace Codice.Foreign.P4.Tasks.CommandLine
{
    public class P4FileMetaData
    {
        public string DepotPath;
        public P4BaseFileType Type;

        public P4FileAction HeadAction;
        public P4BaseFileType HeadType;
        public P4FileTypeModifier HeadTypeModifiers;
        /// <summary>
        /// Number of stored revisions, used only together with the NRevsOnly modifier.
        /// </summary>
        public int HeadTypeStoredRevs;
        public int HeadRev;

        public override string ToString()
        {
            string ret = string.Empty;

            // A zero HeadType leaves the base name out, so modifiers alone give a string that
            // starts with +.
            if (HeadType!= 0) ret = this.HeadType.ToString().ToLowerInvariant();
            
            // Letters are appended in this fixed order whatever order the flags were set in. For
            // example, ModTime and Exec give "+mx" after the base name.
            if (HeadTypeModifiers != 0)
            {
                ret += "+";

                if ((HeadTypeModifiers & P4FileTypeModifier.ModTime) != 0)
                {
                    ret += "m";
                }
                if ((HeadTypeModifiers & P4FileTypeModifier.Writable) != 0)
                {
                    ret += "w";
                }
                if ((HeadTypeModifiers & P4FileTypeModifier.Exec) != 0)
                {
                    ret += "x";
                }
                if ((HeadTypeModifiers & P4FileTypeModifier.KeywordsAll) != 0)
                {
                    ret += "k";
                }
                if ((HeadTypeModifiers & P4FileTypeModifier.KeywordsLimited) != 0)
                {
                    ret += "ko";
                }
                if ((HeadTypeModifiers & P4FileTypeModifier.ExclusiveOpen) != 0)
                {
                    ret += "l";
                }
                if ((HeadTypeModifiers & P4FileTypeModifier.CompressedFiles) != 0)
                {
                    ret += "C";
                }
                if ((HeadTypeModifiers & P4FileTypeModifier.RCSDeltaFiles) != 0)
                {
                    ret += "D";
                }
                if ((HeadTypeModifiers & P4FileTypeModifier.FullRevisions) != 0)
                {
                    ret += "F";
                }
                if ((HeadTypeModifiers & P4FileTypeModifier.HeadrevOnly) != 0)
                {
                    ret += "S";
                }
                // The count is written only when at least one revision is kept. For example, 3
                // stored revisions give "S3", and a count of 0 adds nothing for this flag.
                if ((HeadTypeModifiers & P4FileTypeModifier.NRevsOnly) != 0 &&
                    HeadTypeStoredRevs >= 1)
                {
                    ret += string.Format("S{0}", HeadTypeStoredRevs);
                }
                if ((HeadTypeModifiers & P4FileTypeModifier.ArchiveTrigger) != 0)
                {
                    ret += "X";
                }
            }
            return ret;
        }
    }
}
