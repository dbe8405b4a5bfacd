/*
 * Runs the Git sync against local repositories made with LibGit2Sharp and a local HTTP listener. A
 * pull downloads a pack and turns its commits, trees and blobs into foreign objects; a push
 * exports a changeset tree as a commit and uploads a branch reference; an LFS download must send
 * credentials only to the LFS server's host. Each test instance gets its own temporary Git and
 * work folders, which Dispose deletes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;

using Codice.Foreign;
using Codice.Foreign.Git.Lfs;
using LibGit2Sharp;
using Xunit;

namespace Codice.Tests.Foreign
{
    public class GitSyncTests : IDisposable
    {
        [Fact]
        public void PullReadsOnlyTheCommitsThatTheSyncDoesNotKnow()
        {
            string mainBranch;
            Commit a, b, c;

            // Commits a and b go on the default branch and c on a branch started at a, so b and c
            // both have a as parent.
            Repository.Init(mGitPath);
            using (Repository repo = new Repository(mGitPath))
            {
                a = CommitFile(repo, "a.txt", "A");
                b = CommitFile(repo, "b.txt", "B");
                mainBranch = repo.Head.FriendlyName;
                Commands.Checkout(repo, repo.CreateBranch("task", a));
                c = CommitFile(repo, "c.txt", "C");
            }

            RemoteConnection remote = new RemoteConnection(mGitPath, "refs/heads/*");
            // Lookup reports a as already known, so the fetch asks only for what lies beyond it
            // and the pack holds b and c.
            remote.Lookup += (sender, id) => id == a.Id;
            remote.Connect(RemoteDirection.Fetch);
            remote.Download(mWorkPath);

            // Single fails the test if the download left no pack index, or more than one, in the
            // work folder.
            GitPackage package = new GitPackage(new PackDatabase(
                Directory.GetFiles(mWorkPath, "*.idx").Single()));
            GitPuller puller = new GitPuller(package);

            List<GitCommit> commits = puller.ProcessCommits(
                package.ReadPackage(remote.Refs.ToList(), new List<PktRef>(), mainBranch));

            Assert.Equal(
                new[] { b.Sha, c.Sha }.OrderBy(s => s),
                commits.Select(commit => commit.Revision).OrderBy(s => s));
            // Both commits carry a's sha as parent even though a itself is not in the pack.
            Assert.All(commits, commit => Assert.Equal(a.Sha, commit.Parent));

            TreeForeignNode tree = puller.GetForeignTree(c.Sha);
            // a.txt came from the known commit a, so the tree only refers to it, while c.txt's
            // content is read from the pack.
            Assert.True(tree.GetChildByName("a.txt").IsReference);

            string pulledFile = Path.Combine(mWorkPath, "c.out");
            puller.GetFile(tree.GetChildByName("c.txt").Revision, pulledFile);
            Assert.Equal("C", File.ReadAllText(pulledFile));

            puller.Dispose();
        }

        [Fact]
        public void PushedChangesetBecomesACommitOfTheRemoteBranch()
        {
            // A bare target repository; the work folder only holds the file the blob's content is
            // read from.
            Repository.Init(mGitPath, true);
            Directory.CreateDirectory(mWorkPath);
            string content = Path.Combine(mWorkPath, "a.txt");
            File.WriteAllText(content, "pushed");

            TreeForeignNode tree = new TreeForeignNode(
                null, string.Empty, TreeForeignNode.Mode.Directory, false);
            tree.AddChild(new TreeForeignBlob(
                "a.txt", TreeForeignNode.Mode.NonExecutableFile, content));

            GitPusher pusher = new GitPusher(mGitPath, null, null, new StatusContainer(), false);
            // The commit message is the comment given to GitCommit, here cs:1, which the assert on
            // Message reads back.
            string sha = pusher.CommitExporter.ExportCommit(
                new GitCommit("tester", "cs:1", DateTime.UtcNow, null, null), tree);

            // Upload returns the references the remote rejected; an empty result together with the
            // branch tip shows refs/heads/main was created at the exported sha.
            Dictionary<string, string> rejected = pusher.Upload(
                new List<ReferenceToPush>() { new ReferenceToPush("refs/heads/main", sha) });
            pusher.Dispose();

            Assert.Empty(rejected);
            using (Repository repo = new Repository(mGitPath))
            {
                Commit pushed = repo.Branches["main"].Tip;
                Assert.Equal(sha, pushed.Sha);
                Assert.Equal("cs:1", pushed.Message);
                Assert.Equal("pushed", ((Blob)pushed["a.txt"].Target).GetContentText());
            }
        }

        [Fact]
        public void LfsCredentialsGoToTheLfsServerButNotToAStorageHostOfTheBatchResponse()
        {
            TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();

            string lfsServer = "http://127.0.0.1:" + port;
            string storageHost = "http://localhost:" + port;
            Dictionary<string, string> authorizationByPath = new Dictionary<string, string>();

            using (HttpListener listener = new HttpListener())
            {
                listener.Prefixes.Add(lfsServer + "/");
                listener.Prefixes.Add(storageHost + "/");
                listener.Start();
                Task serving = Task.Run(() =>
                {
                    // Exactly three requests are served, the batch call and two blob downloads,
                    // each recording the Authorization header it carried.
                    for (int i = 0; i < 3; i++)
                    {
                        HttpListenerContext context = listener.GetContext();
                        string path = context.Request.Url.AbsolutePath;
                        authorizationByPath[path] = context.Request.Headers["Authorization"];
                        // The batch answer points object 1 at the LFS server's host and object 2
                        // at the other host; every other path returns abc as blob content.
                        string body = path != "/lfs/objects/batch" ? "abc" :
                            "{\"objects\":[" +
                            "{\"oid\":\"1\",\"size\":3,\"actions\":{\"download\":{\"href\":\"" + lfsServer + "/blob1\"}}}," +
                            "{\"oid\":\"2\",\"size\":3,\"actions\":{\"download\":{\"href\":\"" + storageHost + "/blob2\"}}}]}";
                        byte[] bytes = System.Text.Encoding.UTF8.GetBytes(body);
                        context.Response.OutputStream.Write(bytes, 0, bytes.Length);
                        context.Response.Close();
                    }
                });

                Directory.CreateDirectory(mWorkPath);
                GitLfs lfs = new GitLfs(lfsServer + "/repo.git", "alice", "secret", GitLfs.CommandType.Pull);
                lfs.UpdateGitLfsConfigUrl(lfsServer + "/lfs");
                lfs.DownloadBlobs(new List<BlobRequest>()
                {
                    new BlobRequest() { Oid = "1", Size = 3, Path = Path.Combine(mWorkPath, "1") },
                    new BlobRequest() { Oid = "2", Size = 3, Path = Path.Combine(mWorkPath, "2") },
                });
                // Waiting on the serving task also makes its dictionary writes visible to the
                // asserts below.
                Assert.True(serving.Wait(10000));
            }

            string credentials = "Basic " + Convert.ToBase64String(
                System.Text.Encoding.UTF8.GetBytes("alice:secret"));
            Assert.Equal(credentials, authorizationByPath["/lfs/objects/batch"]);
            Assert.Equal(credentials, authorizationByPath["/blob1"]);
            // The blob on the other host is still downloaded, but without the Authorization
            // header.
            Assert.Null(authorizationByPath["/blob2"]);
            Assert.Equal("abc", File.ReadAllText(Path.Combine(mWorkPath, "2")));
        }

        public void Dispose()
        {
            foreach (string path in new[] { mGitPath, mWorkPath })
            {
                if (!Directory.Exists(path))
                    continue;

                // Attributes are reset first so that read-only files do not stop the recursive
                // delete.
                foreach (string file in Directory.GetFiles(path, "*", SearchOption.AllDirectories))
                    File.SetAttributes(file, FileAttributes.Normal);

                Directory.Delete(path, true);
            }
        }

        static Commit CommitFile(Repository repo, string name, string message)
        {
            File.WriteAllText(Path.Combine(repo.Info.WorkingDirectory, name), message);
            Commands.Stage(repo, name);

            Signature signature = new Signature("tester", "tester@localhost", DateTimeOffset.Now);
            return repo.Commit(message, signature, signature);
        }

        /// <summary>
        /// xUnit makes a new instance for each test, so every test gets fresh folders under the
        /// temp path.
        /// </summary>
        readonly string mGitPath = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
        readonly string mWorkPath = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
    }
}
