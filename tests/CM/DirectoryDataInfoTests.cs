/*
 * Hashes the same two-child directory under the Czech culture and under the invariant culture and
 * requires equal SHA-1 results, restoring the caller's culture in finally.
 */
using System.Globalization;

using Codice.CM.Common;
using Codice.Utils;
using Xunit;

namespace Codice.Tests.CM
{
    public class DirectoryDataInfoTests
    {
        [Fact]
        public void TheSameChildrenHashTheSameUnderAnyCulture()
        {
            CultureInfo culture = CultureInfo.CurrentCulture;
            try
            {
                CultureInfo.CurrentCulture = new CultureInfo("cs-CZ");
                HashInfo czech = Dir().CalcHashCode(HashAlgorithmType.Sha1);

                CultureInfo.CurrentCulture = CultureInfo.InvariantCulture;
                HashInfo invariant = Dir().CalcHashCode(HashAlgorithmType.Sha1);

                Assert.Equal(invariant, czech);
            }
            finally
            {
                CultureInfo.CurrentCulture = culture;
            }
        }

        static DirectoryRevisionDataInfo Dir()
        {
            // Czech collation treats ch as one letter sorted after h, so a culture-sensitive sort
            // would order these two names differently from an ordinal one.
            return new DirectoryRevisionDataInfo(new ChildItem[]
            {
                new ChildItem("h.txt", 1, 2, 3, 0),
                new ChildItem("ch.txt", 1, 4, 5, 0)
            });
        }
    }
}
