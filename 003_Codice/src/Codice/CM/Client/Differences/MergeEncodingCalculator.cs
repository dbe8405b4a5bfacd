/*
 * Chooses the encoding for the result of a three-way merge from the base, left and right
 * encodings. GetContributorEncoding obtains one contributor's encoding through EncodingManager.
 */
using System.Text;

using Codice.Client.Common;

namespace Codice.CM.Client.Differences
{
    public static class MergeEncodingCalculator
    {
        public static Encoding GetContributorEncoding(string contributorPath, Encoding defaultEncoding)
        {
            return EncodingManager.CalcFileEncoding(contributorPath, defaultEncoding, false);
        }

        /// <summary>
        /// Checks run in a fixed order. A side holding the base's own instance yields the other
        /// side, identical sides win, and a null side yields the other. Next, code pages are
        /// compared against the base. Finally Unicode, then UTF-8 (favoring the UTF8WithoutBOM
        /// instance), then UTF-7 are preferred, right before left. Null means no rule matched.
        /// </summary>
        public static Encoding CalculateResultEncoding(
            Encoding baseEncoding, Encoding leftEncoding, Encoding rightEncoding)
        {
            if (ReferenceEquals(baseEncoding, leftEncoding))
                return rightEncoding;

            if (ReferenceEquals(baseEncoding, rightEncoding))
                return leftEncoding;

            if (ReferenceEquals(leftEncoding, rightEncoding))
                return rightEncoding;

            if (ReferenceEquals(leftEncoding, null))
                return rightEncoding;

            if (ReferenceEquals(rightEncoding, null))
                return leftEncoding;

            // By this point both sides are non-null, so only the base needs a null check before
            // CodePage is read. For example, a base and a left with the same code page in distinct
            // instances yield right.
            if (baseEncoding != null)
            {
                if (baseEncoding.CodePage == leftEncoding.CodePage)
                    return rightEncoding;

                if (baseEncoding.CodePage == rightEncoding.CodePage)
                    return leftEncoding;
            }

            if (rightEncoding is UnicodeEncoding)
                return rightEncoding;

            if (leftEncoding is UnicodeEncoding)
                return leftEncoding;

            if (rightEncoding is UTF8Encoding)
            {
                if (ReferenceEquals(
                    leftEncoding, EncodingManager.UTF8WithoutBOM))
                    return leftEncoding;

                return rightEncoding;
            }

            if (leftEncoding is UTF8Encoding)
            {
                if (ReferenceEquals(
                    rightEncoding, EncodingManager.UTF8WithoutBOM))
                    return rightEncoding;

                return leftEncoding;
            }

            if (rightEncoding is UTF7Encoding)
                return rightEncoding;

            if (leftEncoding is UTF7Encoding)
                return leftEncoding;

            return null;
        }
    }
}
