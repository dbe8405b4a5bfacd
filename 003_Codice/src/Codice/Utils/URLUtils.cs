/*
 * Escapes and unescapes a fixed set of URL-reserved characters through one shared instance, and
 * reads a URL string from a file in the application directory. The private constructor fills the
 * character table once, and both escaping methods then apply it as plain string replacements.
 */
using System;
using System.IO;
using System.Collections.Specialized;

namespace Codice.Utils
{
    public class URLUtils
    {
        private URLUtils()
        {
            InitUrlEncode();
        }

        public static URLUtils Get()
        {
            return mInstance;
        }

        public string EscapeUrl(string url)
        {
            if (url == null || url == string.Empty)
                return url;

            // Percent is escaped before the table so the '%' inside each inserted code is not
            // escaped again; for example "a b%" becomes "a b%25" and then "a%20b%25".
            url = url.Replace("%", "%25");
            foreach (string c in mCharsToEscapeUrl.Keys)
            {
                url = url.Replace(c, mCharsToEscapeUrl[c]);
            }

            return url;
        }

        public string UnEscapeUrl(string url)
        {
            if (url == null || url == string.Empty)
                return url;

            // Matching is case-sensitive, so only the exact codes in the table are restored: "%2C"
            // and "%3c" decode, while "%2c" and "%3C" stay as they are.
            foreach (string c in mCharsToEscapeUrl.Keys)
            {
                url = url.Replace(mCharsToEscapeUrl[c], c);
            }
            // Percent goes last, so a restored "%2C" that was text in the original stays as it is.
            url = url.Replace("%25", "%");

            return url;
        }

        /// <summary>
        /// Yields the trimmed file text, or an empty string when the file is missing or cannot be
        /// read.
        /// </summary>
        public static string GetUrlFromConfigFile(string filename)
        {
            string appPath = ApplicationLocation.GetAppPath();

            string serverPath = Path.Combine(appPath, filename);
            if (File.Exists(serverPath))
                return TryReadFile(serverPath);

            return string.Empty;
        }

        static string TryReadFile(string path)
        {
            try
            {
                return File.ReadAllText(path).Trim();
            }
            catch
            {
                return string.Empty;
            }
        }

        /// <summary>
        /// Keys must stay unique, because StringDictionary.Add throws on a duplicate and that would
        /// fail construction of the shared instance.
        /// </summary>
        void InitUrlEncode()
        {
            mCharsToEscapeUrl.Add(",", "%2C");
            mCharsToEscapeUrl.Add(" ", "%20");
            mCharsToEscapeUrl.Add("<", "%3c");
            mCharsToEscapeUrl.Add(">", "%3e");
            mCharsToEscapeUrl.Add("#", "%23");
            mCharsToEscapeUrl.Add("{", "%7b");
            mCharsToEscapeUrl.Add("}", "%7d");
            mCharsToEscapeUrl.Add("^", "%5e");  
            mCharsToEscapeUrl.Add("~", "%7e");
            mCharsToEscapeUrl.Add("[", "%5b");
            mCharsToEscapeUrl.Add("]", "%5d"); 
            mCharsToEscapeUrl.Add("`", "%60");
            mCharsToEscapeUrl.Add(";", "%3b");
            mCharsToEscapeUrl.Add("?", "%3f");
            mCharsToEscapeUrl.Add("@", "%40");
            mCharsToEscapeUrl.Add("=", "%3d");
            mCharsToEscapeUrl.Add("&", "%26");
            mCharsToEscapeUrl.Add("$", "%24");
            mCharsToEscapeUrl.Add("'", "%27");
            mCharsToEscapeUrl.Add("/", "%2F");
        }

        StringDictionary mCharsToEscapeUrl = new StringDictionary();
        static URLUtils mInstance = new URLUtils();
    }
}
