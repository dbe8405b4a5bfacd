/*
 * Starts cm api on a free port as a child process and drives its REST routes with HttpClient. It
 * checks the JSON text of each answer and, for branches, the server's state through cm find. Each
 * test ends the process by writing a line to its standard input and waits up to 20 seconds for it
 * to exit.
 */
using System;
using System.Diagnostics;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Xunit;

using Codice.Tests.Server;

namespace Codice.Tests.Objects
{
    /// <summary>
    /// The REST API's branch, changeset and label routes (cm api) against the stand-in repository
    /// server.
    /// </summary>
    [Collection("RepositoryServer")]
    public class RestRoutesTests
    {
        public RestRoutesTests(RepositoryServerFixture fixture)
        {
            mFixture = fixture;
        }

        [Fact]
        public void BranchChangesetAndLabelRoutesWorkOnTheServersObjects()
        {
            Assert.Equal(0, mFixture.Cm("repo", "create", mFixture.Address, "ob_rest").Item1);
            int port = RepositoryServerFixture.FreePort();
            using (Process api = StartApi(port))
            using (HttpClient http = new HttpClient())
            {
                string repos = "http://127.0.0.1:" + port + "/api/v1/repos/ob_rest@" + mFixture.Address;
                // Sends one request relative to the repository's routes and retries while the
                // server isn't yet accepting connections. It fails the test with the response body
                // when the status isn't a success.
                Func<HttpMethod, string, string, string> call = (method, route, json) =>
                {
                    HttpResponseMessage response = Retry(() =>
                    {
                        HttpRequestMessage request = new HttpRequestMessage(method, repos + route);
                        if (json != null)
                            request.Content = new StringContent(json, Encoding.UTF8, "application/json");
                        return http.SendAsync(request).Result;
                    });
                    string body = response.Content.ReadAsStringAsync().Result;
                    Assert.True(response.IsSuccessStatusCode, body);
                    return body;
                };

                Assert.Contains("\"name\":\"/main/t1\"", call(HttpMethod.Post, "/branches",
                    "{\"name\":\"t1\",\"origin\":\"/main\",\"originType\":\"branch\"}"));
                // The route spells the branch without its leading slash, while the body carries
                // the full new name.
                Assert.Contains("\"name\":\"/main/t2\"", call(HttpMethod.Patch, "/branches/main/t1", "{\"name\":\"/main/t2\"}"));
                Assert.Contains("\"name\":\"/main/t2\"", call(HttpMethod.Get, "/branches?q=name like '%t2'", null));
                // The query keeps /main out of the result.
                Assert.DoesNotContain("\"name\":\"/main\"", call(HttpMethod.Get, "/branches?q=name like '%t2'", null));
                Assert.StartsWith("[{\"id\":0,", call(HttpMethod.Get, "/branches/main/changesets", null));
                // The new repository has only changeset 0, so no changeset id is above 0.
                Assert.Equal("[]", call(HttpMethod.Get, "/changesets?q=changesetid > 0", null));

                Assert.Contains("\"name\":\"L1\",", call(HttpMethod.Post, "/labels", "{\"name\":\"L1\",\"changeset\":0}"));
                Assert.Contains("\"name\":\"L2\",", call(HttpMethod.Patch, "/labels/L1", "{\"name\":\"L2\"}"));
                call(HttpMethod.Delete, "/labels/L2", null);
                call(HttpMethod.Delete, "/branches/main/t2", null);
                Assert.Equal("[]", call(HttpMethod.Get, "/labels", null));
                // The branch deletion is checked on the server itself: only /main remains.
                Assert.Equal("/main\n", mFixture.Find("ob_rest@" + mFixture.Address, "branches", "", "{name}"));

                api.StandardInput.WriteLine();
                Assert.True(api.WaitForExit(20000));
            }
        }

        [Fact]
        public void TheFilesOfAListedDirectoryHaveTheirContentLinks()
        {
            Codice.Tests.Workspace.WorkspaceRun.NewCheckedInWorkspace(mFixture, "ob_rest_dir", "wk_rest_dir");
            int port = RepositoryServerFixture.FreePort();
            using (Process api = StartApi(port))
            using (HttpClient http = new HttpClient())
            {
                HttpResponseMessage response = Retry(() => http.GetAsync("http://127.0.0.1:" + port +
                    "/api/v1/repos/ob_rest_dir@" + mFixture.Address + "/changesets/1/contents/src").Result);
                string body = response.Content.ReadAsStringAsync().Result;
                Assert.True(response.IsSuccessStatusCode, body);
                // The content link is built from the api's own port and the repository name
                // without its server, followed by a numeric revision id; [^}]* keeps the match
                // inside the main.c object.
                Assert.Matches("\"name\":\"main.c\"[^}]*\"content\":\"http://127.0.0.1:" + port +
                    "/api/v1/repos/ob_rest_dir/revisions/\\d+/blob\"", body);

                api.StandardInput.WriteLine();
                Assert.True(api.WaitForExit(20000));
            }
        }

        Process StartApi(int port)
        {
            Process api = mFixture.Start(mFixture.Home, null, "api", "--port=" + port);
            // Reading both redirected streams asynchronously keeps their pipes drained, so the
            // process can't stall on a full buffer.
            api.BeginOutputReadLine();
            api.BeginErrorReadLine();
            return api;
        }

        static HttpResponseMessage Retry(Func<HttpResponseMessage> request)
        {
            // Requests sent before the listener is up fail with AggregateException from .Result.
            // The filter catches the first 50 of them, 200 ms apart (about 10 seconds), and the
            // 51st failure escapes to the test.
            for (int i = 0; ; i++)
            {
                try { return request(); }
                catch (AggregateException) when (i < 50) { Thread.Sleep(200); }
            }
        }

        readonly RepositoryServerFixture mFixture;
    }
}
