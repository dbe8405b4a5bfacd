/*
 * Drives the cm access-token commands end to end against the shared repository server fixture.
 * Alice runs through the fixture's HOME, and other users run through their own scratch HOMEs. One
 * test follows a single token through its life: it is created with a description and a lifetime,
 * found in the list, revealed, and used to configure a fresh SSO client. That client's use is
 * stamped on the token, and after revoking it the client is refused. The other test covers the
 * admin listing of every user's tokens and the allowlist of who may create them, and puts the
 * allowlist back to all users afterwards.
 */
using System.IO;
using Xunit;

using Codice.Tests.Server;

namespace Codice.Tests.Security
{
    /// <summary>
    /// cm accesstoken create / list / reveal / revoke and its admin subcommands against the
    /// stand-in repository server; a revealed token configures a client.
    /// </summary>
    [Collection("RepositoryServer")]
    public class AccessTokenTests
    {
        /// <summary>
        /// xUnit hands every class in the "RepositoryServer" collection the same fixture instance,
        /// so users, repositories and allowlist changes made here are visible to the other test
        /// classes.
        /// </summary>
        public AccessTokenTests(RepositoryServerFixture fixture)
        {
            mFixture = fixture;
        }

        [Fact]
        public void ARevealedTokenAuthenticatesCmUntilItIsRevoked()
        {
            // With --format={id} the output is just the new id; Trim drops the line end so the id
            // can be joined into later expected strings.
            string id = SecurityRun.Ok(mFixture,
                "accesstoken", "create", "at build bot", "2d", "--format={id}").Trim();
            Assert.Contains(id + " at build bot",
                SecurityRun.Ok(mFixture, "accesstoken", "list", "--format={id} {description}"));
            // reveal prints the secret itself; only its prefix is checked here.
            string token = SecurityRun.Ok(mFixture, "accesstoken", "reveal", id).Trim();
            Assert.StartsWith("TOKEN", token);

            // A separate HOME whose client.conf carries only the token and no password, so a
            // successful command from it proves the token authenticates.
            string tokenHome = Directory.CreateTempSubdirectory().FullName;
            (int code, string output) = mFixture.CmAs(tokenHome, "configure", "--language=en",
                "--workingmode=SSOWorkingMode", "--user=alice", "--token=" + token,
                "--server=localhost", "--port=" + mFixture.Server.Port);
            Assert.True(code == 0, output);
            // The repository is created with alice's password configuration; the token client must
            // then see it in its own repo list.
            SecurityRun.Ok(mFixture, "repo", "create", mFixture.Address, "at_rep");
            (code, output) = mFixture.CmAs(tokenHome, "repo", "list");
            Assert.True(code == 0, output);
            Assert.Contains("at_rep@" + mFixture.Address, output);
            // The use is stamped on the token (a token never used shows year 1).
            Assert.Matches(id + " 2[0-9]{3}", SecurityRun.Ok(mFixture,
                "accesstoken", "list", "--format={id} {lastusedate}", "--dateformat=yyyy"));

            // After revoke, list no longer shows the id.
            SecurityRun.Ok(mFixture, "accesstoken", "revoke", id);
            Assert.DoesNotContain(id, SecurityRun.Ok(mFixture, "accesstoken", "list", "--format={id}"));
            (code, output) = mFixture.CmAs(tokenHome, "repo", "list");
            // Exit code 1 with no repository in the output shows the token client is now refused.
            Assert.Equal(1, code);
            Assert.DoesNotContain("at_rep", output);
        }

        [Fact]
        public void AdminsListAllTokensAndKeepTheAllowlist()
        {
            // Bob is written straight into the server's user store so ConfigureHome can log him
            // in.
            SecurityRun.AddUser(mFixture, "atbob", "pw");
            string bobHome = mFixture.ConfigureHome("atbob", "pw");
            (int code, string output) = mFixture.CmAs(bobHome,
                "accesstoken", "create", "bob's", "1d", "--format={id}");
            Assert.True(code == 0, output);
            // listall prints tokens of every owner, so bob's token appears when alice lists as
            // admin, with owner atbob.
            Assert.Contains(output.Trim() + " atbob bob's", SecurityRun.Ok(mFixture,
                "accesstoken", "admin", "listall", "--format={id} {owner} {description}"));

            // Before any change the allowlist holds all users.
            Assert.Contains("ALL USERS", SecurityRun.Ok(mFixture, "accesstoken", "admin", "allowlist", "show"));
            try
            {
                // Removing "all" and adding atbob narrows the list to bob alone, which show then
                // reflects.
                SecurityRun.Ok(mFixture, "accesstoken", "admin", "allowlist", "remove", "--users=all");
                SecurityRun.Ok(mFixture, "accesstoken", "admin", "allowlist", "add", "--users=atbob");
                output = SecurityRun.Ok(mFixture, "accesstoken", "admin", "allowlist", "show");
                Assert.Contains("atbob", output);
                Assert.DoesNotContain("ALL USERS", output);

                // Bob may still create tokens, while alice, now off the list, gets exit code 1 and
                // the permission message.
                Assert.Equal(0, mFixture.CmAs(bobHome, "accesstoken", "create", "again", "1d").Item1);
                (code, output) = mFixture.Cm("accesstoken", "create", "alice's", "1d");
                Assert.Equal(1, code);
                Assert.Contains("You don't have permissions to create access tokens", output);
            }
            finally
            {
                // Cleanup uses Cm rather than Ok so a failing restore cannot throw over the test's
                // own assertion; the default is restored so later token tests run as alice are not
                // refused.
                mFixture.Cm("accesstoken", "admin", "allowlist", "remove", "--users=atbob");
                mFixture.Cm("accesstoken", "admin", "allowlist", "add", "--users=all");
            }
        }

        readonly RepositoryServerFixture mFixture;
    }
}
