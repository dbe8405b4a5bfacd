/*
 * Checks RevSpecParser.TryParse on a path with a branch and a repository, and on a shelve spec
 * that comes back as a negated changeset. It also checks that a spec without a # part is rejected.
 */
using Codice.Client.Common.Specs;
using Xunit;

namespace Codice.Tests
{
    public class RevSpecParserTests
    {
        [Fact]
        public void ParsesPathBranchAndRepAndNegatesShelve()
        {
            // Every out value starts as null and is passed by ref.
            string body = null, br = null, lb = null, cs = null, rep = null;

            Assert.True(RevSpecParser.TryParse(
                "rev:/src/a.cs#br:/main/task@myrep@localhost:8087",
                ref body, ref br, ref lb, ref cs, ref rep));
            Assert.Equal("/src/a.cs", body);
            Assert.Equal("/main/task", br);
            Assert.Equal("myrep@localhost:8087", rep);

            Assert.True(RevSpecParser.TryParse(
                "rev:itemid:12#sh:7", ref body, ref br, ref lb, ref cs, ref rep));
            Assert.Equal("-7", cs);

            Assert.False(RevSpecParser.TryParse(
                "rev:itemid:12", ref body, ref br, ref lb, ref cs, ref rep));
        }
    }
}
