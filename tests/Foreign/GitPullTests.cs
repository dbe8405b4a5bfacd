using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

using Codice.Foreign;
using LibGit2Sharp;
using Xunit;

namespace Codice.Tests.Foreign
{
    public class GitPullTests : IDisposable
    {
        [Fact]
        public void PullWalksOnlyTheUnknownCommitsAndMapsThemToTheirBranch()
        {
            string mainBranch;
            Commit a, b, c;

            Repository.Init(mSourcePath);
            using (Repository repo = new Repository(mSourcePath))
            {
                a = CommitFile(repo, "a.txt", "A");
                b = CommitFile(repo, "b.txt", "B");
                mainBranch = repo.Head.FriendlyName;
                Commands.Checkout(repo, repo.CreateBranch("task", a));
                c = CommitFile(repo, "c.txt", "C");
            }

            RemoteConnection remote = new RemoteConnection(mSourcePath, "refs/heads/*");
            remote.Lookup += (sender, id) => id == a.Id;
            remote.Connect(RemoteDirection.Fetch);
            remote.Download(mPackPath);

            using (PackDatabase pack = new PackDatabase(
                Directory.GetFiles(mPackPath, "*.idx").Single()))
            {
                CommitWalker walker = new CommitWalker(new PackAdapter(pack));

                List<GitObject> walked = walker.WalkReferences(
                    remote.Refs.ToList(), new List<PktRef>(), mainBranch);

                Assert.Equal(
                    new[] { b.Sha, c.Sha }.OrderBy(s => s),
                    walked.Select(o => o.Sha).OrderBy(s => s));
                Assert.Equal(mainBranch, walker.GetWalkedReference(b.Sha));
                Assert.Equal("task", walker.GetWalkedReference(c.Sha));
            }
        }

        public void Dispose()
        {
            foreach (string path in new[] { mSourcePath, mPackPath })
            {
                if (!Directory.Exists(path))
                    continue;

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

        class PackAdapter : ILibGit2ObjectsAdapter
        {
            internal PackAdapter(PackDatabase pack)
            {
                mPack = pack;
            }

            public IEnumerable<ObjectId> GetCommitParentIds(GitObject commit)
            {
                return ((Commit)commit).ParentIds;
            }

            public GitObject Lookup(ObjectId id, GitObjectType type)
            {
                return mPack.Lookup(id, type);
            }

            readonly PackDatabase mPack;
        }

        readonly string mSourcePath = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
        readonly string mPackPath = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
    }
}
