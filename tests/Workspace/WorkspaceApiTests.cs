/*
 * Runs the cm api process against the fixture's repository server and checks workspace and
 * revision routes end to end over HTTP. The test builds a checked-in workspace and an empty second
 * one, writes a new b.txt, and starts the api on a free port. It then drives add, checkout, list,
 * undo, checkin and an update of the other workspace, and reads back b.txt's revision and blob.
 * Send retries while the api is still starting, and Until polls for work that ends later.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Xunit;

using Codice.CM.Common;
using Codice.Tests.Server;
using Stubs.RepositoryServer;

namespace Codice.Tests.Workspace
{
    /// <summary>
    /// The REST API (cm api) on a workspace: pending changes, undo, checkin, update of another
    /// workspace, and the revision routes.
    /// </summary>
    [Collection("RepositoryServer")]
    public class WorkspaceApiTests
    {
        public WorkspaceApiTests(RepositoryServerFixture fixture)
        {
            mFixture = fixture;
        }

        [Fact]
        public void WorkspaceAndRevisionRoutesWork()
        {
            string wk = WorkspaceRun.NewCheckedInWorkspace(mFixture, "wt_api", "wk_api1");
            WorkspaceRun.NewWorkspace(mFixture, "wt_api", "wk_api2", false);
            File.WriteAllText(Path.Combine(wk, "b.txt"), "from api\n");

            int port = RepositoryServerFixture.FreePort();
            using (Process api = mFixture.Start(mFixture.Home, wk, "api", "--port=" + port))
            {
                string root = "http://127.0.0.1:" + port + "/api/v1/";
                try
                {
                    // b.txt exists only on disk here, so this request is what brings it into the
                    // later checkin.
                    Assert.Contains("\"affectedPaths\"", Send(HttpMethod.Post, root + "wkspaces/wk_api1/content/b.txt", "{}"));
                    Send(HttpMethod.Put, root + "wkspaces/wk_api1/content/a.txt", null);
                    // After the PUT on a.txt, the change list must show a checked-out entry.
                    Assert.Contains("\"CO\"", Send(HttpMethod.Get, root + "wkspaces/wk_api1/changes", null));
                    // Undoing a.txt leaves b.txt as the change to check in.
                    Assert.Contains("a.txt", Send(HttpMethod.Delete, root + "wkspaces/wk_api1/changes", "{\"paths\":[\"a.txt\"]}"));

                    Send(HttpMethod.Post, root + "wkspaces/wk_api1/checkin", "{\"comment\":\"api\"}");
                    // An empty JSON array means the checkin has consumed every pending change.
                    Until(() => Send(HttpMethod.Get, root + "wkspaces/wk_api1/changes", null) == "[]");
                    Send(HttpMethod.Post, root + "wkspaces/wk_api2/update", null);
                    // The update runs in the background, so its status is polled until it reports
                    // Finished.
                    Until(() => Send(HttpMethod.Get, root + "wkspaces/wk_api2/update", null).Contains("Finished"));

                    // The revision id comes from the server store, not from the api.
                    long revId = BRevision();
                    Assert.Contains("\"name\":\"b.txt\"", Send(HttpMethod.Get, root + "repos/wt_api/revisions/" + revId, null));
                    // The blob route returns raw content, compared exactly, trailing newline
                    // included.
                    Assert.Equal("from api\n", Send(HttpMethod.Get, root + "repos/wt_api/revisions/" + revId + "/blob", null));
                }
                finally
                {
                    // A line on standard input stops the api; waiting for exit keeps the process
                    // alive until disposal.
                    api.StandardInput.WriteLine();
                    api.WaitForExit();
                }
            }
        }

        long BRevision()
        {
            // The store is locked so its dictionaries are read while no other holder of that lock
            // changes them.
            lock (mFixture.Server.Store)
            {
                RepositoryData rep = mFixture.Server.Store.FindRepository("wt_api");
                ItemInfo item = rep.Items.Values.First(i => i.Name == "b.txt");
                // First throws if b.txt or its revision is missing, which fails the test.
                return rep.Revisions.Values.First(r => r.ItemId == item.Id).Id;
            }
        }

        static string Send(HttpMethod method, string url, string json)
        {
            HttpRequestMessage request = new HttpRequestMessage(method, url);
            if (json != null)
                request.Content = new StringContent(json, Encoding.UTF8, "application/json");

            // Only AggregateException from .Result, such as a refused connection while the api
            // starts, is retried: up to 100 times at 200 ms, about 20 seconds. At i = 100 the
            // filter fails and the exception escapes; a failed Assert is not caught.
            for (int i = 0; ; i++)
            {
                try
                {
                    HttpResponseMessage response = mClient.SendAsync(request).Result;
                    string body = response.Content.ReadAsStringAsync().Result;
                    Assert.True(response.IsSuccessStatusCode, url + ": " + body);
                    return body;
                }
                catch (AggregateException) when (i < 100)
                {
                    Thread.Sleep(200);
                    // A request message cannot be sent twice, so each retry builds a fresh copy.
                    request = Clone(request, json);
                }
            }
        }

        static HttpRequestMessage Clone(HttpRequestMessage request, string json)
        {
            HttpRequestMessage result = new HttpRequestMessage(request.Method, request.RequestUri);
            if (json != null)
                result.Content = new StringContent(json, Encoding.UTF8, "application/json");
            return result;
        }

        static void Until(Func<bool> done)
        {
            // At most 100 polls of 200 ms; the final call asserts, so a timeout fails the test.
            for (int i = 0; i < 100 && !done(); i++)
                Thread.Sleep(200);
            Assert.True(done());
        }

        static readonly HttpClient mClient = new HttpClient();
        readonly RepositoryServerFixture mFixture;
    }
}
