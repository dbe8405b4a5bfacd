/*
 * Tests pieces of the virtual file system. The mount test saves a tiny workspace tree to storage,
 * builds and starts a drive over it, and reads the router's port from the root's .virtual file. It
 * then sends ping, content-id and prefetch-hint requests, and stopping the drive must remove that
 * file. The other tests check that MarkFilesAsDirty reports an xlink move as a folder rename, and
 * which nodes get the read-only attribute.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;

using Codice.Client.Commands;
using Codice.Client.Commands.Xlinks;
using Codice.Client.Common;
using Codice.CM.Common;
using Codice.CM.Common.Merge;
using Codice.CM.Common.Mount;
using Codice.Utils;
using VcsTray.Vfs;
using VcsTray.Vfs.AlnoVex.Shared;
using VcsTray.Vfs.Writable;
using VcsTray.Vfs.Writable.SharedCache;
using VcsTray.Vfs.Writable.Tree;
using VcsTray.Vfs.Writable.Virtual;
using Virtualization.Config;
using Virtualization.Services;
using Xunit;

using WorkspaceContent = VcsTray.Vfs.Writable.Tree.WorkspaceContent;

namespace Codice.Tests.Vfs
{
    /// <summary>
    /// Tests in one xUnit collection never run in parallel with each other.
    /// </summary>
    [Collection("GlobalState")]
    public class VfsMountTests
    {
        [Fact]
        public async Task MountStartsTheRouterThatAnswersPingContentIdsAndPrefetchHints()
        {
            string root = Directory.CreateTempSubdirectory().FullName;
            Guid wkId = Guid.NewGuid();
            string storage = Path.Combine(root, "storage");
            string wkStorage = BuildFileSystemComponents.GetWorkspaceStoragePath(storage, wkId);
            Directory.CreateDirectory(wkStorage);
            // The saved tree holds a.txt, whose hash the content-id request later returns.
            SaveWorkspaceContent.Save(SmallestContent(), Path.Combine(wkStorage, "workspacecontent"));

            ShowNotification notification = new ShowNotification();
            TimeSpan hour = TimeSpan.FromHours(1);
            Assert.True(FileCache.TryBuild(Path.Combine(root, "cache"), 1, 25,
                hour, hour, hour, hour, notification, out FileCache cache));

            BuildPlasticFsDrive build = new BuildPlasticFsDrive(new PlasticAPI(null), storage,
                hour, 2, 1, 0, -1, TimeSpan.FromDays(7), null, null, 750, notification);
            string wk = Path.Combine(root, "wk");
            PlasticFs drive = build.FromParams(cache, null, wkId, wk, null);
            // Started at the workspace's client path; the finally block stops it and disposes the
            // cache even when a request fails.
            drive.FileSystem.Start(drive.WorkspaceInfo.ClientPath);

            // The router's port, as Mounted wrote it into the .virtual file of the mount's root.
            drive.FileSystem.PlasticFileSystem.Open(Path.DirectorySeparatorChar + ".virtual",
                0, 0x120089, out object dotVirtual, out object desc, out _, out _);
            // The .virtual node's content lives in a local file of the workspace storage, found by
            // the node's id.
            string dotVirtualFile = WorkspaceLocalFiles.Build(wkStorage).GetPathForFile(
                ((Node)dotVirtual).GetNodeId());
            string text = File.ReadAllText(dotVirtualFile);
            // The port is whatever follows the first colon, with closing braces trimmed; a text
            // ending in :5123} gives 5123.
            int port = int.Parse(text.Substring(text.IndexOf(':') + 1).TrimEnd('}'));

            try
            {
                using (VirtualClient client = VirtualTx.CreateConnection(port))
                {
                    await client.SingleRequest<Command_TransactionComplete>(new Service_PingRequest());

                    // A path relative to the workspace and the same file's absolute path must both
                    // resolve to a.txt.
                    string[] ids = await client.GetContentIDsAsync(
                        new string[] { "a.txt", Path.Combine(wk, "a.txt") }, wk);
                    // The expected id is the uppercase hex of the Hash bytes stored with a.txt's
                    // revision.
                    string contentId = Convert.ToHexString(Hash);
                    Assert.Equal(new string[] { contentId, contentId }, ids);

                    // The acknowledgement of a prefetch hint is the response its client reads.
                    await client.PrefetchHintRequestAsync(wk, new string[0]);
                }
            }
            finally
            {
                drive.FileSystem.Stop();
                cache.Dispose();
            }

            // Unmounted took the router's .virtual file away.
            Assert.False(File.Exists(dotVirtualFile));
            Directory.Delete(root, true);
        }

        [Fact]
        public void UpdateThatMovesAnXlinkRenamesItsFolder()
        {
            DateTime now = DateTime.Now;
            RepositorySpec repSpec = RepositorySpec.BuildFromNameAndResolvedServer("docs", "localhost:8087");
            RevisionInfo xlinkRev = new RevisionInfo { Id = 12, ItemId = 5, Type = EnumRevisionType.enDirectory };

            Node oldTree = new Node(0);
            oldTree.InitControlled(now, FileAttributes.Directory, 0, repSpec,
                new RevisionInfo { Id = 10, ItemId = 1, Type = EnumRevisionType.enDirectory }, null, -1);
            // lib is a directory with xlink data and revision 12, the revision that the diff below
            // moves.
            oldTree.CreateChild("lib".AsSpan()).InitControlled(now, FileAttributes.Directory, 0, repSpec,
                xlinkRev, new ClientXlink { GUID = Guid.NewGuid(), RepSpec = repSpec, ChangesetId = 3 }, -1);

            Notifications sink = new Notifications();
            // The same tree is passed as both arguments; the one diff moves the xlink's revision
            // from /lib to /ext.
            MarkFilesAsDirty.Update(oldTree, oldTree, new List<ClientDiff>
            {
                new ClientDiff(MountPointWithPath.BuildWorkspaceRootMountPoint(repSpec),
                    new DiffMoved(xlinkRev, -1, "/lib", 1, "/ext", 1), null)
            }, sink);

            // Only a rename is reported, recorded without leading slashes, then a flush; there is
            // no creation or deletion.
            Assert.Equal(new string[] { "lib>ext", "flush" }, sink.Calls.ToArray());
        }

        [Fact]
        public void CheckedInFilesAreReadOnlyAndCheckedOutFilesAndDirectoriesAreNot()
        {
            RepositorySpec repSpec = RepositorySpec.BuildFromNameAndResolvedServer("docs", "localhost:8087");

            // Builds a controlled node with the given revision id, changeset and type, and keeps
            // only its read-only bit.
            uint Attributes(long revId, long changeset, EnumRevisionType type)
            {
                Node node = new Node(0);
                node.InitControlled(DateTime.Now, FileAttributes.Archive, 5, repSpec,
                    new RevisionInfo { Id = revId, Changeset = changeset, Type = type }, null, -1);
                return node.GetFileInfo().FileAttributes & (uint)FileAttributes.ReadOnly;
            }

            Assert.Equal((uint)FileAttributes.ReadOnly, Attributes(11, 1, EnumRevisionType.enTextFile));
            // A negative revision id with changeset -1, the test's checked-out case, gives a
            // writable file.
            Assert.Equal(0u, Attributes(-11, -1, EnumRevisionType.enTextFile));
            // A checked-in directory is not read-only either.
            Assert.Equal(0u, Attributes(10, 1, EnumRevisionType.enDirectory));
        }

        /// <summary>
        /// Records each callback as a short string (+ created, - deleted, * updated, old&gt;new
        /// renamed), so a test can compare the whole call order.
        /// </summary>
        class Notifications : MarkFilesAsDirty.IMarkFilesAsDirtyOperations
        {
            internal readonly List<string> Calls = new List<string>();

            public void MarkAsCreatedPath(string relativePath, bool isDir) { Calls.Add("+" + relativePath); }
            public void MarkAsDeletedPath(string relativePath, bool isDir) { Calls.Add("-" + relativePath); }
            public void MarkAsUpdatedPath(string relativePath, bool isDir) { Calls.Add("*" + relativePath); }
            public void MarkAsRenamedPath(string oldPath, string newPath, bool isDir) { Calls.Add(oldPath + ">" + newPath); }
            public void Flush() { Calls.Add("flush"); }
        }

        /// <summary>
        /// Builds the smallest tree the mount test needs: a root directory, a five-byte a.txt whose
        /// revision carries Hash as an MD5 hash, and the workspace config folder with its files.
        /// </summary>
        static WorkspaceContent SmallestContent()
        {
            DateTime now = DateTime.Now;
            RepositorySpec repSpec = RepositorySpec.BuildFromNameAndResolvedServer("docs", "localhost:8087");
            SEID owner = new SEID("alice", false);

            Node tree = new Node(0);
            tree.InitControlled(now, FileAttributes.Directory, 0, repSpec, new RevisionInfo
                { Id = 10, Changeset = 1, Type = EnumRevisionType.enDirectory, Owner = owner }, null, -1);
            tree.CreateChild("a.txt".AsSpan()).InitControlled(now, FileAttributes.Archive, 5, repSpec,
                new RevisionInfo { Id = 11, Changeset = 1, Size = 5, Type = EnumRevisionType.enTextFile,
                    Owner = owner, Hash = new HashInfo(HashAlgorithmType.Md5, Hash) },
                null, -1);

            // The config folder is named by ClientConfig; each following call adds one of its
            // files to it.
            Node dotPlastic = DotPlastic.Add(tree, ClientConfig.Get().GetWkConfigDir(), now);
            DotPlastic.AddPlasticSetSelectorProgress(dotPlastic, now);
            DotPlastic.AddPlasticWkTree(dotPlastic, now);
            DotPlastic.AddPlasticWkChangesTree(dotPlastic, now);
            DotPlastic.AddPlasticWorkspace(dotPlastic, now);
            DotPlastic.AddPlasticSelector(dotPlastic, now);
            DotPlastic.AddPlasticVfsDownloadFiles(dotPlastic, now);

            // Tree format 8, the one a virtual workspace takes by default.
            return new WorkspaceContent(tree, 1, "rep \"docs@localhost:8087\" path \"/\" br \"/main\"", 8);
        }

        /// <summary>
        /// Sixteen bytes, the length of an MD5 digest, matching the HashInfo type above; the mount
        /// test expects its hex as a.txt's content id.
        /// </summary>
        static readonly byte[] Hash = new byte[] { 1, 2, 3, 4, 5, 6, 7, 8, 9, 10, 11, 12, 13, 14, 15, 16 };
    }
}
