/*
 * Replaces "@name" placeholders in an external tool command line. MergeVariables keeps the
 * name/value pairs in a dictionary and also rewrites three fixed hash placeholders. Its static
 * strings list the variable names used for merge tools.
 */
using System.Collections.Generic;

namespace Codice.Client.BaseCommands
{
    internal abstract class ToolVariables
    {
        internal abstract void AddPair(string Var, string Value);
        internal abstract string ReplaceVars(string s);
    }

    internal class MergeVariables : ToolVariables
    {
        internal override void AddPair(string Var, string Value)
        {
            // Dictionary.Add throws ArgumentException if the same name is added twice.
            mValues.Add(Var, Value);
        }

        internal override string ReplaceVars(string s)
        {
            string sRet = s;
            // Replacement is ordinal and case-sensitive and runs key by key in dictionary order,
            // so a value that itself contains "@name" text can be replaced again by a later key.
            foreach (string Key in mValues.Keys)
                sRet = sRet.Replace("@" + Key, mValues[Key]);

            // These three placeholders always get the same fixed strings, applied after the
            // dictionary values, regardless of which pairs were added.
            sRet = sRet.Replace("@basehash", "SkiQnDUcoENqelwZu9K2Fg==");
            sRet = sRet.Replace("@sourcehash", "Zc7ZRKYY3nxzTLuDRJDmRA==");
            sRet = sRet.Replace("@destinationhash", "rMltOlSX66/kxvN01QJQ2w==");

            return sRet;
        }

        Dictionary<string, string> mValues = new Dictionary<string, string>();

        internal static readonly string BASE = "basefile";
        internal static readonly string SOURCE = "sourcefile";
        internal static readonly string DESTINATION = "destinationfile";
        internal static readonly string OUTPUT = "output";

        internal static readonly string BASESYMBOLIC = "basesymbolic";
        internal static readonly string SOURCESYMBOLIC = "sourcesymbolic";
        internal static readonly string DESTINATIONSYMBOLIC = "destinationsymbolic";

        internal static readonly string PROGRESS = "progress";
        internal static readonly string EXTRAINFOFILE = "extrainfofile";
        internal static readonly string FILETYPE = "filetype";
        internal static readonly string COMPARATIONMETHOD = "comparationmethod";
        internal static readonly string DEFAULTENCODING = "fileencoding";

        internal static readonly string MERGETYPE = "mergetype";
        internal static readonly string RESULTENCODING = "resultencoding";
    }
}
