/*
 * Exercises the label and attribute commands, each in its own fresh repository, and checks each
 * step's effect through cm find listings. Every call except the expected failure goes through Cm,
 * which stops the test on a nonzero exit code.
 */
using Xunit;

using Codice.Tests.Server;

namespace Codice.Tests.Objects
{
    /// <summary>
    /// cm lb create / rename / edit / delete and cm att create / set / unset / rename / edit /
    /// delete against the stand-in repository server, read back with cm find.
    /// </summary>
    [Collection("RepositoryServer")]
    public class LabelAndAttributeTests
    {
        public LabelAndAttributeTests(RepositoryServerFixture fixture)
        {
            mFixture = fixture;
        }

        [Fact]
        public void LabelsAreCreatedRenamedEditedAndDeleted()
        {
            string rep = "ob_lb@" + mFixture.Address;
            Cm("repo", "create", mFixture.Address, "ob_lb");

            Cm("lb", "create", "lb:BL1@" + rep, "cs:0@" + rep, "-c=first");
            (int code, string output) = mFixture.Cm("lb", "create", "lb:BL2@" + rep, "cs:7@" + rep);
            Assert.Equal(1, code);
            Assert.Contains("The specified changeset 7 does not exist.", output);

            Cm("lb", "rename", "lb:BL1@" + rep, "BL2");
            Cm("lb", "edit", "lb:BL2@" + rep, "second");
            // The edit replaced the comment first, and the label still points at changeset 0 on
            // /main.
            Assert.Equal("BL2|0|/main|second\n",
                mFixture.Find(rep, "labels", "", "{name}|{changeset}|{branch}|{comment}"));

            Cm("lb", "delete", "lb:BL2@" + rep);
            Assert.Equal("", mFixture.Find(rep, "labels", "", "{name}"));
        }

        [Fact]
        public void AttributesAreSetUnsetRenamedEditedAndDeleted()
        {
            string rep = "ob_att@" + mFixture.Address;
            Cm("repo", "create", mFixture.Address, "ob_att");
            Cm("br", "create", "br:/main/task1@" + rep);

            Cm("att", "create", "att:status@" + rep);
            Cm("att", "set", "att:status@" + rep, "br:/main/task1@" + rep, "done");
            // Two branches carry the same attribute with different values, so the filters below
            // must pick by value.
            Cm("att", "set", "att:status@" + rep, "br:/main@" + rep, "open");
            Assert.Equal("status=done\n",
                mFixture.Find(rep, "attributes", "where value = 'done'", "{type}={value}"));
            Assert.Equal("/main/task1\n", mFixture.Find(
                rep, "branches", "where attribute = 'status' and attrvalue = 'done'", "{name}"));

            Cm("att", "unset", "att:status@" + rep, "br:/main/task1@" + rep);
            Cm("att", "rename", "att:status@" + rep, "state");
            Cm("att", "edit", "att:state@" + rep, "where it stands");
            // Unsetting dropped task1's value, and the rename kept the value on /main, now listed
            // under the new name.
            Assert.Equal("state=open\n", mFixture.Find(rep, "attributes", "", "{type}={value}"));
            Assert.Equal("state|where it stands\n",
                mFixture.Find(rep, "attributetypes", "", "{name}|{comment}"));

            // Deleting the type removes its remaining value too, so both listings come back empty.
            Cm("att", "delete", "att:state@" + rep);
            Assert.Equal("", mFixture.Find(rep, "attributes", "", "{type}"));
            Assert.Equal("", mFixture.Find(rep, "attributetypes", "", "{name}"));
        }

        /// <summary>
        /// Fails the test with cm's output when the exit code is nonzero.
        /// </summary>
        void Cm(params string[] args)
        {
            (int code, string output) = mFixture.Cm(args);
            Assert.True(code == 0, output);
        }

        readonly RepositoryServerFixture mFixture;
    }
}
