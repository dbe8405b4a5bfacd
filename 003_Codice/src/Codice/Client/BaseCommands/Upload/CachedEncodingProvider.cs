/*
 * Remembers EncodingManager.GetEncoding per path for the life of the instance, so each path is
 * only detected once.
 */
using System.Collections.Generic;
using System.Text;
using Codice.Client.Common;

namespace Codice.Client.BaseCommands.Upload
{
    internal class CachedEncodingProvider : FileSimilarityCalculator.IEncodingProvider
    {
        public Encoding GetEncoding(string path)
        {
            Encoding encoding;
            // Keys are exact path strings, so two spellings of one file are detected separately.
            if (!mCachedEncodingTypes.TryGetValue(path, out encoding))
            {
                encoding = EncodingManager.GetEncoding(path);
                mCachedEncodingTypes.Add(path, encoding);
            }

            return encoding;
        }

        Dictionary<string, Encoding> mCachedEncodingTypes =
            new Dictionary<string, Encoding>();
    }
}
