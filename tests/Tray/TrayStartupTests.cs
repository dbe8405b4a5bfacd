/*
 * Checks two startup inputs of the tray. VcsTrayArguments must parse the command line while
 * ignoring an unknown option, dropping an incomplete credentials request and skipping a config
 * folder option that has no value. UnityCloudDriveConfig must survive a save and load through
 * ParseUnityCloudDriveConfig, and the save must keep the lines of the file that the config does
 * not own.
 */
using System;
using System.IO;

using Codice.CM.Common;
using VcsTray;
using VcsTray.CloudDrive;
using Xunit;

namespace Codice.Tests.Tray
{
    public class TrayStartupTests
    {
        [Fact]
        public void CommandLineTellsTheTrayWhatToDo()
        {
            // The unknown option is included to show that the parse ignores it instead of failing.
            VcsTrayArguments args = new VcsTrayArguments(new string[]
            {
                "--whoami", "--command-file=/tmp/cmd", "--organization=acme",
                "--workspace-id=12", "alvolia://open/acme/docs", "--unknown"
            });

            Assert.True(args.HasToShowWhoAmI());
            Assert.Equal("/tmp/cmd", args.CommandFile);
            Assert.Equal("acme", args.Organization);
            Assert.Equal(new RepId(12, 0), args.Workspace);
            Assert.True(args.HasToOpenCloudDriveLink());
            // The argument without an option name is taken as the cloud-drive link, and its last
            // path segment, docs, becomes the workspace name.
            Assert.Equal("docs", CloudDriveLink.GetWorkspace(args.OpenCloudDriveLink).WorkspaceName);

            // An incomplete add-credentials request is dropped, the rest is kept.
            VcsTrayArguments incomplete = new VcsTrayArguments(new string[]
            {
                "--add-credentials", "--username=me", "--force-sync"
            });
            // The username alone is not enough for the add-credentials request, so that request is
            // dropped while --force-sync still counts.
            Assert.False(incomplete.HasToAddCredentials);
            Assert.True(incomplete.HasToForceSync());

            // A config folder option without its value is no folder, and the start goes on.
            Assert.Null(VcsTrayArguments.GetConfigFolderArgument(new string[] { "--configfolder" }));
            // With the option given twice, the form that carries a value wins even though it comes
            // after the valueless one.
            Assert.Equal("/tmp/cfg", VcsTrayArguments.GetConfigFolderArgument(
                new string[] { "--configfolder", "--configfolder=/tmp/cfg" }));
        }

        [Fact]
        public void CloudDriveSettingsSurviveSaveAndLoadKeepingForeignLines()
        {
            string file = Path.GetTempFileName();
            try
            {
                // The file already holds a comment and a foreign key before the save.
                File.WriteAllLines(file, new string[] { "# kept", "someone.else=1" });

                UnityCloudDriveConfig config = new UnityCloudDriveConfig();
                config.CloudDrivePath = "/home/me/Drive";
                config.IsSyncingPaused = true;
                config.UpdateWorkspaceListPeriod = TimeSpan.FromSeconds(90);
                // Only three settings are changed; every other setting must come back with its
                // default value.
                ParseUnityCloudDriveConfig.ToFile(config, file);

                UnityCloudDriveConfig read = ParseUnityCloudDriveConfig.FromFile(file);
                Assert.Equal("/home/me/Drive", read.CloudDrivePath);
                Assert.True(read.IsSyncingPaused);
                // AutoStart was never set, so it reads back as false.
                Assert.False(read.AutoStart);
                Assert.Equal(TimeSpan.FromSeconds(90), read.UpdateWorkspaceListPeriod);
                // The period that was never set reads back as its default constant.
                Assert.Equal(UnityCloudDriveConfig.DEFAULT_UPDATE_ORGANIZATIONS_PERIOD,
                    read.UpdateOrganizationsPeriod);
                // The save edits the existing file rather than writing only the keys it knows.
                Assert.Contains("someone.else=1", File.ReadAllLines(file));
            }
            finally
            {
                File.Delete(file);
            }
        }
    }
}
