/*
 * Walks one branch tree through its lifecycle in a fresh repository and reads each state back
 * through the FindHelper extension. It also checks that a branch with children refuses deletion
 * until they are gone.
 */
using Xunit;

using Codice.Tests.Server;

namespace Codice.Tests.Objects
{
    /// <summary>
    /// cm br create / rename / edit / hide / unhide / history / showmain / delete and
    /// cm getmainbranch against the stand-in repository server.
    /// </summary>
    [Collection("RepositoryServer")]
    public class BranchTests
    {
        public BranchTests(RepositoryServerFixture fixture)
        {
            mFixture = fixture;
        }

        [Fact]
        public void BranchesAreCreatedRenamedEditedHiddenAndDeleted()
        {
            string rep = "ob_br@" + mFixture.Address;
            Assert.Equal(0, mFixture.Cm("repo", "create", mFixture.Address, "ob_br").Item1);

            Assert.Equal(0, Cm("br", "create", "br:/main/task1@" + rep));
            Assert.Equal(0, Cm("br", "create", "br:/main/task1/sub@" + rep));
            // Rename takes only the new last name, and the child sub moves with it, as the listing
            // below shows under /main/task2.
            Assert.Equal(0, Cm("br", "rename", "br:/main/task1@" + rep, "task2"));
            Assert.Equal(0, Cm("br", "edit", "br:/main/task2@" + rep, "the task"));
            // Each line is name|parent|comment; /main has neither a parent nor a comment, so its
            // line ends in two bars.
            Assert.Equal("/main||\n/main/task2|/main|the task\n/main/task2/sub|/main/task2|\n",
                mFixture.Find(rep, "branches", "", "{name}|{parent}|{comment}"));

            Assert.Equal(0, Cm("br", "hide", "br:/main/task2/sub@" + rep));
            Assert.Equal("/main/task2/sub\n", mFixture.Find(rep, "branches", "where hidden = 'true'", "{name}"));
            Assert.Equal(0, Cm("br", "unhide", "br:/main/task2/sub@" + rep));
            Assert.Equal("", mFixture.Find(rep, "branches", "where hidden = 'true'", "{name}"));

            (int code, string output) = mFixture.Cm("br", "history", "br:/main/task2@" + rep);
            Assert.Equal(0, code);
            // The creation entry reports base changeset 0.
            Assert.Contains("Type: Creation Point\nBase changeset: 0\nOwner: alice", output);

            // The main branch of a new repository has object id 1 here.
            Assert.Equal("/main 1\n", mFixture.Cm("getmainbranch", rep, "--format={name} {id}").Item2);
            Assert.Contains("/main", mFixture.Cm("br", "showmain", rep).Item2);

            (code, output) = mFixture.Cm("br", "delete", "br:/main/task2@" + rep);
            // The delete exits with code 1 because task2 still has sub, so sub must be deleted
            // first.
            Assert.Equal(1, code);
            Assert.Contains("Can't remove this branch because it has child branches.", output);
            Assert.Equal(0, Cm("br", "delete", "br:/main/task2/sub@" + rep));
            Assert.Equal(0, Cm("br", "delete", "br:/main/task2@" + rep));
            Assert.Equal("/main\n", mFixture.Find(rep, "branches", "", "{name}"));
        }

        /// <summary>
        /// Asserts a zero exit code and shows cm's output on failure, so a returned value is always
        /// 0 and the callers' Assert.Equal(0, ...) only restates it.
        /// </summary>
        int Cm(params string[] args)
        {
            (int code, string output) = mFixture.Cm(args);
            Assert.True(code == 0, output);
            return code;
        }

        readonly RepositoryServerFixture mFixture;
    }
}
