/*
 * Builds three child branches of /main in a fresh repository and checks several cm find
 * conditions: where, order by, limit and offset, ranges and dates. It also checks the XML output
 * for labels and the exact error text for an unknown object kind and an unknown field.
 */
using Xunit;

using Codice.Tests.Server;

namespace Codice.Tests.Objects
{
    /// <summary>
    /// cm find over the stand-in repository server: the conditions select just their objects,
    /// each kind comes back in its own shape, and refused kinds and fields answer the parser's error.
    /// </summary>
    [Collection("RepositoryServer")]
    public class FindTests
    {
        public FindTests(RepositoryServerFixture fixture)
        {
            mFixture = fixture;
        }

        [Fact]
        public void ConditionsSelectJustTheirObjects()
        {
            string rep = "ob_find@" + mFixture.Address;
            Assert.Equal(0, mFixture.Cm("repo", "create", mFixture.Address, "ob_find").Item1);
            foreach (string name in new[] { "task1", "task2", "fix3" })
                Assert.Equal(0, mFixture.Cm("br", "create", "br:/main/" + name + "@" + rep).Item1);

            // "and" binds tighter than "or"; "not" negates its condition.
            Assert.Equal("/main/task1\n/main/fix3\n", mFixture.Find(rep, "branches",
                "where name = '/main/fix3' or name like '%task%' and not name like '%2'", "{name}"));
            // All three children have parent /main; sorting by name in descending order gives
            // task2, task1, fix3, and offset 1 with limit 1 keeps only task1.
            Assert.Equal("/main/task1\n", mFixture.Find(rep, "branches",
                "where parent = 'br:/main' order by branchname desc limit 1 offset 1", "{name}"));
            // Only /main holds a changeset, changeset 0 of the new repository, so it alone
            // matches; new branches hold no changesets of their own, as the empty result for
            // /main/task1 below also shows.
            Assert.Equal("/main\n", mFixture.Find(rep, "branches", "where changesets >= 'today'", "{name}"));
            Assert.Equal("0 /main\n", mFixture.Find(rep, "changesets",
                "where branch = '/main' and changesetid between 0 and 5", "{changesetid} {branch}"));
            Assert.Equal("", mFixture.Find(rep, "changesets", "where branch = '/main/task1'", "{id}"));
            // Changeset 0 holds the root directory revision.
            Assert.Equal("0 /\n", mFixture.Find(rep, "revisions",
                "where changeset = 0 and type = 'dir' and owner = 'me'", "{changeset} {path}"));

            Assert.Equal(0, mFixture.Cm("lb", "create", "lb:BL1@" + rep, "cs:0@" + rep).Item1);
            (int code, string xml) = mFixture.Cm("find", "labels", "on repository '" + rep + "'", "--xml");
            Assert.Equal(0, code);
            // Carriage returns are removed so that the expected text, written with \n, matches on
            // any line ending.
            xml = xml.Replace("\r", "");
            Assert.Contains("<PLASTICQUERY>\n  <MARKER>\n    <ID>", xml);
            Assert.Contains("<NAME>BL1</NAME>\n    <CHANGESET>0</CHANGESET>", xml);
        }

        [Fact]
        public void RefusedKindsAndFieldsAnswerTheParsersError()
        {
            (int code, string output) = mFixture.Cm("find", "widgets");
            // Both refusals exit with code 1 and print the parser's message.
            Assert.Equal(1, code);
            Assert.Equal("The object type widgets doesn't exist\n", output);

            (code, output) = mFixture.Cm("find", "branches", "where color = 'red'");
            Assert.Equal(1, code);
            Assert.Equal("The object type 'color' is not valid on performed query.\n", output);
        }

        readonly RepositoryServerFixture mFixture;
    }
}
