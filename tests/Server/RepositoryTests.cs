/*
 * Runs cm repo create, list, rename and delete against the shared fixture server, along with a
 * duplicate name, a wrong password and a query. Repository names carry an rt_ prefix so they stay
 * apart from other tests' repositories on the same server.
 */
using Xunit;

namespace Codice.Tests.Server
{
    /// <summary>
    /// cm repo create / list / rename / delete against the stand-in repository server, and a
    /// query sent to one of its repositories.
    /// </summary>
    [Collection("RepositoryServer")]
    public class RepositoryTests
    {
        public RepositoryTests(RepositoryServerFixture fixture)
        {
            mFixture = fixture;
        }

        [Fact]
        public void ReposAreCreatedListedRenamedAndDeleted()
        {
            string server = mFixture.Address;

            // One create call makes both repositories.
            Assert.Equal(0, mFixture.Cm("repo", "create", server, "rt_a", "rt_b").Item1);
            (int code, string output) = mFixture.Cm("repo", "list");
            Assert.Equal(0, code);
            Assert.Contains("rt_a@" + server, output);
            Assert.Contains("rt_b@" + server, output);

            // rename takes the full spec of the old repository but only the bare new name.
            Assert.Equal(0, mFixture.Cm("repo", "rename", "rt_a@" + server, "rt_c").Item1);
            Assert.Equal(0, mFixture.Cm("repo", "delete", "rt_b@" + server).Item1);

            // This listing names the server explicitly, unlike the first one.
            output = mFixture.Cm("repo", "list", server).Item2;
            Assert.Contains("rt_c@" + server, output);
            Assert.DoesNotContain("rt_a@", output);
            Assert.DoesNotContain("rt_b@", output);
        }

        [Fact]
        public void AnExistingNameAndAWrongPasswordAreRefused()
        {
            string server = mFixture.Address;
            // The first create must succeed, so that the second one meets an existing name.
            Assert.Equal(0, mFixture.Cm("repo", "create", server, "rt_dup").Item1);

            (int code, string output) = mFixture.Cm("repo", "create", server, "rt_dup");
            Assert.Equal(1, code);
            Assert.Contains("The repository rt_dup for repository server " + server + " already exists.", output);

            // ConfigureHome asserts that configure exits 0, so the wrong password is only caught
            // once a command reaches the server.
            string wrongHome = mFixture.ConfigureHome(RepositoryServerFixture.User, "wrong");
            (code, output) = mFixture.CmAs(wrongHome, "repo", "list");
            Assert.Equal(1, code);
            Assert.Contains("Invalid password.", output);
            // The refusal lists no repositories.
            Assert.DoesNotContain("rt_dup", output);
        }

        [Fact]
        public void AQueryWithAWildcardReachesTheServer()
        {
            Assert.Equal(0, mFixture.Cm("repo", "create", mFixture.Address, "rt_q").Item1);

            // The stand-in runs no query, so its refusal shows that the query was sent.
            (int code, string output) = mFixture.Cm("query", "select * from branch", "--repository=rt_q@" + mFixture.Address);
            Assert.Equal(1, code);
            Assert.Contains("ExecuteQuery", output);
        }

        readonly RepositoryServerFixture mFixture;
    }
}
