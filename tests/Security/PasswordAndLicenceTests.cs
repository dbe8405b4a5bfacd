/*
 * Checks cm passwd, typed on a pseudo-terminal through SecurityRun.CmTyping, and the licence
 * commands against the shared fixture server. The passwd test uses two homes configured with the
 * same credentials. One changes the password and must keep working; the other keeps the old
 * password and must then be refused.
 */
using System.Collections.Generic;
using System.IO;
using Xunit;

using Codice.Tests.Server;
using Stubs.RepositoryServer;

namespace Codice.Tests.Security
{
    /// <summary>
    /// cm passwd, typed on a terminal as a user does, against the stand-in repository server; and
    /// the licence commands, which the licence side of the stand-in always refuses.
    /// </summary>
    [Collection("RepositoryServer")]
    public class PasswordAndLicenceTests
    {
        public PasswordAndLicenceTests(RepositoryServerFixture fixture)
        {
            mFixture = fixture;
        }

        [Fact]
        public void PasswdChangesThePasswordOnTheServerAndInTheProfiles()
        {
            SecurityRun.AddUser(mFixture, "pwcarol", "old");
            string home = mFixture.ConfigureHome("pwcarol", "old");
            // A second home with the old password is left untouched, to show that the server now
            // refuses it.
            string otherHome = mFixture.ConfigureHome("pwcarol", "old");
            // A profile in the first home gives passwd a profiles.conf to update.
            Assert.Equal(0, mFixture.CmAs(home, "profile", "create", "--server=" + mFixture.Address,
                "--username=pwcarol", "--password=old", "--workingmode=UPWorkingMode").Item1);

            (int code, string output) = SecurityRun.CmTyping(
                home, null, "old\nnew\nnew\n", true, "passwd");
            // The typed lines are the current password and then the new one twice; passwd reads
            // keys, so it runs on a terminal.
            Assert.True(code == 0, output);
            Assert.Contains("The password was set.", output);

            string profiles = File.ReadAllText(SecurityRun.ConfigFile(home, "profiles.conf"));
            // Whatever passwd left between the SecurityConfig tags of client.conf must also appear
            // in profiles.conf, so both files carry the new credentials.
            Assert.Contains(File.ReadAllText(SecurityRun.ConfigFile(home, "client.conf")).Split(
                "<SecurityConfig>")[1].Split("</SecurityConfig>")[0], profiles);
            Assert.Equal(0, mFixture.CmAs(home, "repo", "list").Item1);

            (code, output) = mFixture.CmAs(otherHome, "repo", "list");
            Assert.Equal(1, code);
            Assert.Contains("Invalid password.", output);

            (code, output) = SecurityRun.CmTyping(home, null, "old\nx\nx\n", true, "passwd");
            // The password is now "new", so giving "old" as the current one is refused.
            Assert.Contains("Invalid password.", output);
        }

        [Fact]
        public void TheLicenceCommandsPrintTheRefusal()
        {
            (int code, string output) = mFixture.Cm("licenseinfo");
            Assert.Equal(0, code);
            // licenseinfo succeeds but prints nothing.
            Assert.Equal(string.Empty, output.Trim());

            (code, output) = mFixture.Cm("activateuser", "alice");
            Assert.Equal(1, code);
            Assert.Contains("The maximum number of licensed users has been exceeded.", output);

            (code, output) = mFixture.Cm("deactivateuser", "alice");
            Assert.Equal(1, code);
            Assert.Contains("The user alice is not an active user.", output);

            // The user is looked up on the server named by --server, not on the default one.
            RepositoryServer other = RepositoryServer.Start(0, new Dictionary<string, string>
                { { RepositoryServerFixture.User, RepositoryServerFixture.Password }, { "lcdave", "x" } });
            // The finally block stops the second server even when an assertion fails.
            try
            {
                (code, output) = mFixture.Cm("activateuser", "lcdave",
                    "--server=" + other.Address, "-wks=" + mFixture.Address);
                Assert.Contains("The maximum number of licensed users has been exceeded.", output);
            }
            finally
            {
                other.Stop();
            }
        }

        readonly RepositoryServerFixture mFixture;
    }
}
