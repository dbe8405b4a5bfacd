/*
 * Runs the tray's cloud sign-in and workspace setup end to end against a repository server and a
 * web services host started on port 0, with the client configuration folder pointed at a fresh
 * temporary folder through UseConfigFolder. Sign-in goes through a browser page object that posts
 * the user name to the URL the tray opens. Outcomes come back through a Notify object that records
 * a string and sets an event, and the tests wait on it for up to 60 seconds. The finally blocks
 * restore the configuration folder and stop any servers the test started.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Threading;
using Xunit;

using Codice.Client.Common;
using Codice.Client.Common.WebApi;
using Codice.CM.Common;
using Codice.CM.Common.Workspaces;
using Codice.Utils;
using PlasticGui.NewVersion;
using PlasticPipe.Certificates;
using Stubs.RepositoryServer;
using VcsTray.CloudDrive;
using VcsTray.CloudDrive.Monitoring;
using VcsTray.CloudDrive.Welcome.Operations;
using WebServices;

namespace Codice.Tests.Cloud
{
    /// <summary>
    /// The tray's cloud-drive setup against the stand-ins: browser sign-in at the web services,
    /// the organization's region, its repository server over ssl (the certificate is asked for),
    /// then a new workspace on that server, which the drive's monitor fills with the files put in the
    /// drive folder; and the new-version check against the web services.
    /// In the GlobalState collection, as it sets the client
    /// configuration folder and the connection for the process.
    /// </summary>
    [Collection("GlobalState")]
    public class CloudDriveSetupTests
    {
        [Fact]
        public void SignInLeadsToTheOrganizationAndANewWorkspaceOnItsServerOverSsl()
        {
            // A new folder per test keeps client.conf, webapi.conf and drive contents from other
            // tests out of the way.
            string config = Directory.CreateTempSubdirectory().FullName;
            // Port 0 lets the server pick its port; the user and token given here are the same
            // pair the web services accept, so both sides agree on the credential.
            RepositoryServer server = RepositoryServer.Start(
                0, new Dictionary<string, string> { { "carol", "TOKENcarol-1" } }, 0);
            // The organization argument maps the organization to the server's ssl port, so the
            // connection made after sign-in goes over ssl and triggers the certificate question.
            WebServicesHost web = WebServicesHost.Start(new WebServicesArguments(new[] {
                "--port=0", "--user=carol:TOKENcarol-1",
                "--organization=acme=localhost:" + server.SslPort }));
            // Written before UseConfigFolder switches to this folder, so the web API endpoints are
            // already in place when configuration is first read.
            WriteWebApiConf(config, web.BaseUri);

            // Saved so finally can put it back, because UseConfigFolder replaces the connection
            // with null.
            CmConnection previous = CmConnection.Get();
            CertificatePrompt prompt = new CertificatePrompt();
            UseConfigFolder(config);
            // Registered after UseConfigFolder, which resets configuration and connection; finally
            // unregisters it by passing null.
            CertificateUi.RegisterHandler(prompt);
            Codice.Client.BaseCommands.ClientHandlers.Register();
            try
            {
                Notify notify = new Notify();
                // The outcome arrives through notify; waiting on Done covers a callback on another
                // thread, and Result becomes the assertion message if the wait times out.
                new OAuthSignIn().ForWorkspaces(new PlasticWebRestApi(), notify, notify,
                    CmConnection.Get(), new SignInPage("carol"));
                Assert.True(notify.Done.Wait(TimeSpan.FromSeconds(60)), notify.Result);
                // No workspace share exists yet for this user, so sign-in ends by asking for a
                // workspace in the organization.
                Assert.Equal("create workspace carol acme@cloud", notify.Result);
                // Exactly one certificate question was answered during the sign-in.
                Assert.Equal(1, prompt.Asked);

                // As the new-workspace panel does for the organization picked.
                ClientConfig.InitForCloudDrive("acme@cloud", "carol");
                // A new Notify is needed because Done stays set once a stage has ended.
                notify = new Notify();
                // The workspace name docs is what the store check below looks for; the null and
                // empty-list arguments are passed as they stand.
                CreateWorkspace.Run(
                    new CreateWorkspace.Data("carol", "acme@cloud", null, "docs", null, null,
                        new List<SEID>()),
                    CmConnection.Get(), new SaveConfiguration(), notify, notify);
                Assert.True(notify.Done.Wait(TimeSpan.FromSeconds(60)), notify.Result);
                Assert.Equal("success", notify.Result);

                // The test locks the store while reading it, so the read does not overlap the
                // server's own updates.
                lock (server.Store)
                    Assert.Contains(server.Store.WorkspaceShares,
                        share => share.Name == "docs" && share.User.Data == "carol");
                // Saving the configuration wrote the cloud server into client.conf inside the
                // temporary folder.
                Assert.Contains("acme@cloud", File.ReadAllText(Path.Combine(config, "client.conf")));

                // The drive's monitor makes the workspace in the drive folder, then checks in what
                // is put there.
                string drive = Path.Combine(config, "Drive");
                Notify listener = new Notify();
                // The listener fills both listener parameters, and its OnSyncFailedAsync rethrows,
                // so a failed sync is not silently recorded.
                MonitorCloudDrive monitor = new MonitorCloudDrive(
                    new ConcurrentDictionary<string, WorkspacesServerInfo>(),
                    TimeSpan.Zero, TimeSpan.Zero, TimeSpan.Zero, new SyncStatus(false), drive,
                    new PlasticWebRestApi(), listener, listener, new SemaphoreSlim(1),
                    CancellationToken.None);
                // The first sync creates the workspace folder under drive/organization/docs, which
                // the file write below needs.
                monitor.ForceSyncAsync().Wait();
                File.WriteAllText(Path.Combine(drive, "acme@cloud", "docs", "notes.txt"), "hi");
                monitor.ForceSyncAsync().Wait();

                // Two changesets are expected after the second sync has checked in notes.txt.
                lock (server.Store)
                    Assert.Equal(2, server.Store.FindRepository("docs").Changesets.Count);
            }
            finally
            {
                // Order matters: UseConfigFolder(null) sets the connection to null, so the saved
                // connection is restored only after it.
                CertificateUi.RegisterHandler(null);
                UseConfigFolder(null);
                CmConnection.SetForTesting(previous);
                web.Stop();
                server.Stop();
            }
        }

        [Fact]
        public void SignInWithoutAClientConfigurationFindsTheUsersWorkspaceAndMakesTheConfiguration()
        {
            string config = Directory.CreateTempSubdirectory().FullName;
            RepositoryServer server = RepositoryServer.Start(
                0, new Dictionary<string, string> { { "dave", "TOKENdave-1" } }, 0);
            // The workspace that an earlier setup on another machine made for the user.
            lock (server.Store)
                server.Store.WorkspaceShares.Add(new WorkspaceShareInfo(server.Store.CreateRepository(
                    "docs", RepositoryType.WorkspaceStorage, new SEID("dave", false)).Info.Id,
                    "docs", new SEID("dave", false)));
            // The store already holds a share for this user on the organization's server, so
            // sign-in is expected to succeed without asking for a new workspace.
            WebServicesHost web = WebServicesHost.Start(new WebServicesArguments(new[] {
                "--port=0", "--user=dave:TOKENdave-1",
                "--organization=globex=localhost:" + server.SslPort }));
            WriteWebApiConf(config, web.BaseUri);

            CmConnection previous = CmConnection.Get();
            UseConfigFolder(config);
            // Certificate questions are answered here but not counted.
            CertificateUi.RegisterHandler(new CertificatePrompt());
            Codice.Client.BaseCommands.ClientHandlers.Register();
            try
            {
                Notify notify = new Notify();
                new OAuthSignIn().ForWorkspaces(new PlasticWebRestApi(), notify, notify,
                    CmConnection.Get(), new SignInPage("dave"));
                Assert.True(notify.Done.Wait(TimeSpan.FromSeconds(60)), notify.Result);
                // The found result comes from the Success callback, which carries the cloud server
                // name.
                Assert.Equal("found globex@cloud", notify.Result);
                // No client.conf existed before; sign-in wrote it and named the organization's
                // server as the workspace server.
                Assert.Contains("<WorkspaceServer>globex@cloud</WorkspaceServer>",
                    File.ReadAllText(Path.Combine(config, "client.conf")));
            }
            finally
            {
                CertificateUi.RegisterHandler(null);
                UseConfigFolder(null);
                CmConnection.SetForTesting(previous);
                web.Stop();
                server.Stop();
            }
        }

        [Fact]
        public void CheckForUpdatesOffersTheVersionTheServicesAnnounce()
        {
            string config = Directory.CreateTempSubdirectory().FullName;
            // Only the announced last version is configured; no users or organizations are needed
            // for the check.
            WebServicesHost web = WebServicesHost.Start(
                new WebServicesArguments(new[] { "--port=0", "--last-version=99.0.0.1" }));
            WriteWebApiConf(config, web.BaseUri);
            UseConfigFolder(config);
            try
            {
                NewVersionUpdater.INewVersionUpdater updater =
                    new NewVersionUpdater(new PlasticWebRestApi(), null);
                // The asserts read the result right after CheckNow, so the test relies on the
                // check having finished when CheckNow returns.
                updater.CheckNow();

                Assert.Equal("99.0.0.1", updater.GetNewVersion().Version);
                Assert.StartsWith(web.BaseUri + "download/99.0.0.1/cloud/",
                    updater.GetNewVersion().DownloadLink);
            }
            finally
            {
                UseConfigFolder(null);
                web.Stop();
            }
        }

        [Fact]
        public void AConnectionGoneFromTheServerTakesOnlyItsMetadataNotTheDrivesFiles()
        {
            string config = Directory.CreateTempSubdirectory().FullName;
            UseConfigFolder(config);
            try
            {
                // The drive folder gets a connection subfolder game that holds .plastic metadata
                // and a user file.
                string drive = Directory.CreateDirectory(Path.Combine(config, "Drive", "docs")).FullName;
                WorkspaceInfo driveWk = new WorkspaceInfo(
                    "docs", drive, Guid.NewGuid(), WorkspaceInfo.WorkspaceType.CloudDrive);
                // Sets where the drive workspace's configuration is kept before the snapshot is
                // saved there.
                Codice.CM.WorkspaceServer.WorkspaceConfigFile.InitWkConfigPath(driveWk);
                // Stores a connection snapshot for /game, which the delete below must remove; the
                // other arguments are passed as they stand.
                BelbenexConnectionSnapshot.Store.Save(driveWk, new BelbenexConnectionSnapshot(
                    Guid.NewGuid(), "game", "/game", new FileStamp(), "acme@cloud", new RepId(1, 1), 1,
                    default, new FileStamp(), 1, new FileStamp(), new FileStamp()));
                Directory.CreateDirectory(Path.Combine(drive, "game", ".plastic"));
                File.WriteAllText(Path.Combine(drive, "game", ".plastic", "plastic.selector"), "s");
                File.WriteAllText(Path.Combine(drive, "game", "notes.txt"), "hi");

                // Expected to remove .plastic and the stored snapshot for /game while keeping
                // notes.txt, as the three asserts check.
                UpdateBelbenexConnection.DeleteBelbenexConnectionMetadata(driveWk, "/game");

                Assert.True(File.Exists(Path.Combine(drive, "game", "notes.txt")));
                Assert.False(Directory.Exists(Path.Combine(drive, "game", ".plastic")));
                Assert.Null(BelbenexConnectionSnapshot.Store.Read(driveWk));
            }
            finally
            {
                UseConfigFolder(null);
            }
        }

        /// <summary>
        /// Each line is a service name, a semicolon and the host's base URI; all five services
        /// point at the same host.
        /// </summary>
        static void WriteWebApiConf(string config, Uri web)
        {
            File.WriteAllLines(Path.Combine(config, "webapi.conf"), new[] {
                "cloud;" + web, "cloud.cn;" + web, "events;" + web,
                "unityservices;" + web, "unitycloud;" + web });
        }

        /// <summary>
        /// Null restores the default folder. Either way the cached config-file location, the client
        /// configuration and the connection are cleared, so the next use reloads from the chosen
        /// folder.
        /// </summary>
        static void UseConfigFolder(string folder)
        {
            if (folder == null)
                UserConfigFolder.ResetCustomUserConfigFolder();
            else
                UserConfigFolder.InitializeCustomUserConfigFolder(folder);
            ConfigFileLocation.CleanForTesting();
            ClientConfig.Reset();
            CmConnection.SetForTesting(null);
        }

        // The user at the browser: signs in on the page the tray opens.
        class SignInPage : OAuthSignIn.IOpenBrowser
        {
            internal SignInPage(string user)
            {
                mUser = user;
            }

            /// <summary>
            /// Instead of opening a browser, posts the user name as a form to the sign-in URL,
            /// blocking on Result; EnsureSuccessStatusCode throws if the page answers with a
            /// failure status.
            /// </summary>
            void OAuthSignIn.IOpenBrowser.TryOpen(string url)
            {
                new HttpClient().PostAsync(url, new FormUrlEncodedContent(
                    new Dictionary<string, string> { { "user", mUser } })).Result
                    .EnsureSuccessStatusCode();
            }

            readonly string mUser;
        }

        // The user answering the certificate question: trusts it for this run.
        class CertificatePrompt : IChannelCertificateUI
        {
            /// <summary>
            /// Counts new and changed certificate questions together for the first test's
            /// assertion.
            /// </summary>
            internal int Asked;

            CertOperationResult IChannelCertificateUI.AcceptNewServerCertificate(
                PlasticCertInfo serverCertificate)
            {
                Asked++;
                return CertOperationResult.DoNotAddToStore;
            }

            CertOperationResult IChannelCertificateUI.AcceptChangedServerCertificate(
                PlasticCertInfo serverCertificate)
            {
                Asked++;
                return CertOperationResult.DoNotAddToStore;
            }

            /// <summary>
            /// A host name mismatch is refused, so the certificate must match the host name the
            /// client connects to.
            /// </summary>
            bool IChannelCertificateUI.AcceptInvalidHostname(string certHostname, string serverHostname)
            {
                return false;
            }
        }

        class Notify : OAuthSignIn.INotify, CreateWorkspace.INotify, PlasticGui.IProgressControls,
            IOrganizationsUpdateListener, ISyncErrorListener
        {
            /// <summary>
            /// Set by End and never reset; a later callback only overwrites Result, so a Notify
            /// serves one stage.
            /// </summary>
            internal readonly ManualResetEventSlim Done = new ManualResetEventSlim();
            internal string Result;

            void OAuthSignIn.INotify.CreateUGOSubscriptionNeeded(
                string user, string accessToken, string authAccessToken) { End("subscription " + user); }
            void OAuthSignIn.INotify.CreateWorkspaceNeeded(string user, string organization)
            {
                End("create workspace " + user + " " + organization);
            }
            void OAuthSignIn.INotify.SelectOrganizationNeeded(string user, List<string> organizations)
            {
                End("select " + string.Join(",", organizations));
            }
            void OAuthSignIn.INotify.Success(string cloudServer) { End("found " + cloudServer); }
            void OAuthSignIn.INotify.Cancel(string errorMessage) { End("cancel " + errorMessage); }
            void CreateWorkspace.INotify.Success() { End("success"); }
            void CreateWorkspace.INotify.Error(string message) { End("error " + message); }

            /// <summary>
            /// Only ShowError ends the wait; the other progress calls are ignored.
            /// </summary>
            void PlasticGui.IProgressControls.ShowError(string message) { End("error " + message); }
            void PlasticGui.IProgressControls.ShowProgress(string message) { }
            void PlasticGui.IProgressControls.HideProgress() { }
            void PlasticGui.IProgressControls.ShowNotification(string message) { }
            void PlasticGui.IProgressControls.ShowWarning(string message) { }
            void PlasticGui.IProgressControls.ShowSuccess(string message) { }

            void IOrganizationsUpdateListener.OnOrganizationsUpdated(List<string> organizations) { }
            /// <summary>
            /// Throws the sync failure back to the caller instead of recording it.
            /// </summary>
            System.Threading.Tasks.Task ISyncErrorListener.OnSyncFailedAsync(Exception ex)
            {
                throw ex;
            }

            void End(string result)
            {
                Result = result;
                Done.Set();
            }
        }
    }
}
