/*
 * Builds TextFile comparables for similarity matching. The comparison method is fixed once in the
 * constructor: it always ignores EOL, and also ignores whitespace when asked. The encoding of each
 * path comes from a CachedEncodingProvider that the builder owns.
 */
using Codice.CM.Client.Differences;
using Codice.Client.BaseCommands.Upload;

namespace Codice.Client.BaseCommands
{
    internal class SimilarityMatcherTxtDiffComparableBuilder
    {
        internal SimilarityMatcherTxtDiffComparableBuilder(bool bIgnoreEolAndWhitespaces)
        {
            mComparisonMethod = bIgnoreEolAndWhitespaces ?
                ComparisonMethodTypes.IgnoreEolWhiteSpaces : ComparisonMethodTypes.IgnoreEol;
        }

        internal TextFile BuildDiffComparable(string path)
        {
            return new TextFile(path, mComparisonMethod, mEncodingProvider.GetEncoding(path));
        }

        ComparisonMethodTypes mComparisonMethod;
        CachedEncodingProvider mEncodingProvider = new CachedEncodingProvider();
    }
}
