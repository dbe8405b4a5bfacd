/*
 * Translates user ls format strings with named fields into composite format strings with numeric
 * indices. It uses a fixed name-to-index table whose order matches the argument list in
 * LsDisplay.NotifyMessage.
 */
using System.Collections.Generic;
using System.Text.RegularExpressions;

namespace Codice.Client.Cm.Commands.Ls
{
    internal class LsFormatter
    {
        internal LsFormatter()
        {
            InitPairs();
        }

        internal string GetFormatString(string format)
        {
            // Null or empty input gives an empty format.
            if (format == null || format == string.Empty) return string.Empty;

            string res = format;
            foreach (string pair in mPairs.Keys)
            {
                string r = mPairs[pair].ToString();
                // Matches {name} with an optional alignment or format suffix and keeps the suffix,
                // so "{name,-20}" becomes "{5,-20}" and "{date:yyyy}" becomes "{1:yyyy}". The
                // suffix must start right after the name, so {co} does not match inside
                // {checkout}.
                res = Regex.Replace(res, @"\{" + Regex.Escape(pair) + @"((?:[,:])[^}]*)?\}", @"{" + r + @"$1}");
                // The angle-bracket form is replaced by the bare index, without braces.
                res = res.Replace("<" + pair + ">", r);
            }

            return res;
        }

        /// <summary>
        /// Looks for numeric tokens, so it expects the output of GetFormatString; it is true when
        /// the guid (23) or itemguid (24) field is used.
        /// </summary>
        internal bool PrintGuid(string format)
        {
            int guid = mPairs["guid"];
            int itemguid = mPairs["itemguid"];

            return format.IndexOf("{" + guid) >= 0 || format.IndexOf("{" + itemguid) >= 0;
        }

        void InitPairs()
        {
            mPairs.Add("size", 0);
            mPairs.Add("date", 1);
            mPairs.Add("type", 2);
            mPairs.Add("location", 3);
            mPairs.Add("checkout", 4);
            // Aliases share an index: co and checkout both map to 4.
            mPairs.Add("co", 4);
            mPairs.Add("name", 5);
            mPairs.Add("changeset", 6);
            mPairs.Add("cset", 6);
            mPairs.Add("fullpath", 7);
            mPairs.Add("path", 7);
            mPairs.Add("repspec", 8);
            mPairs.Add("owner", 9);
            mPairs.Add("formattedsize", 10);
            mPairs.Add("revid", 11);
            mPairs.Add("parentrevid", 12);
            mPairs.Add("itemid", 13);
            mPairs.Add("brid", 14);
            mPairs.Add("repid", 15);
            mPairs.Add("server", 16);
            mPairs.Add("symlinktarget", 17);
            mPairs.Add("hash", 18);
            mPairs.Add("chmod", 19);
            mPairs.Add("wkpath", 20);
            mPairs.Add("branch", 21);
            mPairs.Add("newlocation", 22);
            mPairs.Add("guid", 23);
            mPairs.Add("itemguid", 24);
            mPairs.Add("hashalgorithm", 25);
        }

        Dictionary<string, int> mPairs = new Dictionary<string, int>();
    }
}
