/*
 * Checks ACL, ownership and user-listing commands of cm run as alice through the shared fixture.
 * Each test creates its own repository, so names such as acl_rep and own_rep must not clash with
 * those of other classes on the same server. The ACL test sets entries on a repository and on its
 * main branch and reads the extended view to see the branch → repository → server chain. It then
 * cuts the branch out of that chain and re-links it to the repository. The owner test moves
 * ownership to aclbob, checks an unknown user is refused, and filters the user list.
 */
using Xunit;

using Codice.Tests.Server;

namespace Codice.Tests.Security
{
    /// <summary>
    /// cm acl / showacl on a repository and a branch, cm setowner / showowner, cm listusers and
    /// cm showpermissions against the stand-in repository server.
    /// </summary>
    [Collection("RepositoryServer")]
    public class AclOwnerUserTests
    {
        public AclOwnerUserTests(RepositoryServerFixture fixture)
        {
            mFixture = fixture;
            // xUnit builds a new instance per test, so this runs before each test; writing the
            // same key into the Users dictionary again only overwrites it.
            SecurityRun.AddUser(mFixture, "aclbob", "pw");
        }

        [Fact]
        public void AclsOfARepositoryAndABranchAreSetShownAndInherited()
        {
            string rep = "rep:acl_rep@" + mFixture.Address;
            string branch = "br:/main@acl_rep@" + mFixture.Address;
            SecurityRun.Ok(mFixture, "repo", "create", mFixture.Address, "acl_rep");

            // aclbob is allowed read and view on the repository, while ci is denied on the branch
            // itself.
            SecurityRun.Ok(mFixture, "acl", "--user=aclbob", "-allowed=+read,+view", rep);
            SecurityRun.Ok(mFixture, "acl", "--user=aclbob", "-denied=+ci", branch);

            // The extended view prints one Creator line per object in the branch's inheritance
            // chain: the branch, its repository, then the server.
            string output = SecurityRun.Ok(mFixture, "showacl", "--extended", branch);
            Assert.Contains("Creator br:/main@rep:acl_rep@repserver:" + mFixture.Address, output);
            Assert.Contains("Creator rep:acl_rep@repserver:" + mFixture.Address, output);
            Assert.Contains("Creator repserver:" + mFixture.Address, output);
            // Spaces are matched with " +" because showacl aligns its columns; the read entry is
            // listed with the repository it comes from.
            Assert.Matches("aclbob +read +Yes +rep:acl_rep", SecurityRun.Ok(mFixture, "showacl", branch));
            Assert.Matches("aclbob +ci +Yes", SecurityRun.Ok(mFixture, "showacl", branch));

            // Cut without copying: the branch keeps only its own entries.
            SecurityRun.Ok(mFixture, "acl", "-cutncpy", branch);
            output = SecurityRun.Ok(mFixture, "showacl", "--extended", branch);
            Assert.DoesNotContain("Creator rep:", output);
            Assert.DoesNotContain("read", output);
            // The ci entry set on the branch itself survives the cut.
            Assert.Contains("ci", output);

            // Re-linking to the repository brings the inherited read entry back.
            SecurityRun.Ok(mFixture, "acl", "-inherit=" + rep, branch);
            Assert.Contains("read", SecurityRun.Ok(mFixture, "showacl", branch));
        }

        [Fact]
        public void OwnersAreSetAndShownAndUsersListed()
        {
            SecurityRun.Ok(mFixture, "repo", "create", mFixture.Address, "own_rep");
            string rep = "rep:own_rep@" + mFixture.Address;
            string branch = "br:/main@own_rep@" + mFixture.Address;
            // A new repository is owned by its creator, alice.
            Assert.Contains("is alice (user)", SecurityRun.Ok(mFixture, "showowner", rep));

            // setowner takes several specs in one call.
            SecurityRun.Ok(mFixture, "setowner", "--user=aclbob", rep, branch);
            string output = SecurityRun.Ok(mFixture, "showowner", rep, branch);
            Assert.Contains("The owner of " + rep + " is aclbob (user).", output);
            Assert.Contains("The owner of " + branch + " is aclbob (user).", output);

            (int code, string error) = mFixture.Cm("setowner", "--user=nobody", rep);
            Assert.Equal(1, code);
            Assert.Contains("nobody", error);

            output = SecurityRun.Ok(mFixture, "listusers", mFixture.Address, "--onlyusers");
            Assert.Contains("alice", output);
            Assert.Contains("aclbob", output);
            // Equal after Trim means the filter leaves exactly one line, so only aclbob matches
            // "aclb".
            Assert.Equal("aclbob", SecurityRun.Ok(mFixture,
                "listusers", mFixture.Address, "--onlyusers", "--filter=aclb").Trim());
            Assert.Contains("mkrepository", SecurityRun.Ok(mFixture, "showpermissions"));
        }

        readonly RepositoryServerFixture mFixture;
    }
}
