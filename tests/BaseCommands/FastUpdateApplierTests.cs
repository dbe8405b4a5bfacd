/*
 * Drives the update's two appliers with a workspace in a fresh temporary folder and with
 * collaborators built by a DispatchProxy that answers each call with its return type's default.
 * One test feeds three discarded warnings through the changes applier and reads the shared
 * progress, which also decides cancellation. The other test makes the workspace-tree read throw
 * and checks that unloading a path turns that failure into one warning and leaves the file on
 * disk. The constructor and Dispose bracket each test with an empty client configuration.
 */
using System;
using System.IO;
using System.Reflection;

using Codice.Client.BaseCommands;
using Codice.Client.Commands;
using Codice.Client.Common;
using Codice.CM.Common;
using Codice.CM.Common.Merge;
using Codice.CM.Common.Mount;
using Xunit;

namespace Codice.Tests.BaseCommands
{
    /// <summary>
    /// The update's appliers over a workspace tree, operations and server that answer nothing:
    /// the discarded same-content and same-protection warnings, and an unload whose tree entry
    /// cannot be read. The changes applier reads the client configuration, so these tests run
    /// alone with an empty one.
    /// </summary>
    [Collection("GlobalState")]
    public class FastUpdateApplierTests : IDisposable
    {
        /// <summary>
        /// xUnit builds a new instance for every test, so each test starts from the empty
        /// configuration and Dispose resets it afterwards.
        /// </summary>
        public FastUpdateApplierTests()
        {
            ClientConfig.InitFromEmpty();
        }

        public void Dispose()
        {
            ClientConfig.Reset();
        }

        [Fact]
        public void EachDiscardedWarningListIsAppliedOnce()
        {
            RepositoryInfo repInfo = new RepositoryInfo(
                new RepId(1), "code", "127.0.0.1:1", Guid.NewGuid(), RepositoryType.VCS);
            MergeSource mergeSource = new MergeSource();
            mergeSource.repInfo = repInfo;
            mergeSource.srcCsetId = 2;

            MergeResult mergeResult = new MergeResult();
            mergeResult.ResultConflicts = new MergeTreeResult();
            // One changed-content warning plus two protection warnings make the three units
            // asserted below; counting either list twice would not give 3.
            mergeResult.ResultConflicts.DiscardedChangedsWarnings.Add(Directory("/src"));
            mergeResult.ResultConflicts.DiscardedFSProtectionsWarnings.Add(Directory("/bin"));
            mergeResult.ResultConflicts.DiscardedFSProtectionsWarnings.Add(Directory("/lib"));

            // The user cancels once every change is counted, before the directory trees are
            // read from the server (nothing listens there).
            CancelWhenDone cancel = new CancelWhenDone();
            // The progress is created first and held by the cancel object, which reads it in
            // IsCancelled; the same instance is also passed to the applier as its progress.
            cancel.Progress = new FastUpdateApplierProgress(null);
            FastUpdateChangesApplier applier = new FastUpdateChangesApplier(
                Workspace(), Answer<IWorkspaceTreeHandler>(null), Answer<IOperationsHandler>(null),
                Answer<ITransactionManager>(null), Answer<FastUpdateCmdImpl.ITreeProvider>(null),
                Answer<FastUpdateCmdImpl.IConnectionProvider>(null),
                Answer<FastUpdateCmdImpl.IWorkingBranchProvider>(null),
                cancel, cancel.Progress, new FastUpdateStats(), false);

            // The test expects a null result with both the total and the completed count at 3, so
            // each list was counted and applied once.
            Assert.Null(applier.ApplyChanges(mergeSource, mergeResult, false));
            Assert.Equal(3, cancel.Progress.GetTotal());
            Assert.Equal(3, cancel.Progress.GetCompleted());
        }

        [Fact]
        public void AnUnreadableTreeEntryIsAWarningOfTheUnload()
        {
            WorkspaceInfo wkInfo = Workspace();
            string path = Path.Combine(wkInfo.ClientPath, "a.txt");
            File.WriteAllText(path, "a\n");

            // Only GetWorkspaceTree throws the IOException; every other tree-handler method
            // returns its default.
            FastUpdateDiskOperationsApplier applier = new FastUpdateDiskOperationsApplier(
                wkInfo, Answer<IWorkspaceTreeHandler>("GetWorkspaceTree"), null, true);
            FastUpdateApplierResult result = new FastUpdateApplierResult(1, null);

            applier.UnloadPath(path, false, result);

            // The thrown exception must come back as exactly one warning rather than escaping
            // UnloadPath; the substring matches the IOException's text.
            FastUpdateWarning warning = Assert.Single(result.Warnings);
            Assert.Contains("tree entry", warning.Message);
            // The file written above still exists, so the failed tree read left the workspace file
            // in place.
            Assert.True(File.Exists(path));
        }

        /// <summary>
        /// Only the path varies between calls; the revision is typed as a directory, and the other
        /// constructor arguments are fixed.
        /// </summary>
        static DiffChanged Directory(string path)
        {
            RevisionInfo revInfo = new RevisionInfo();
            revInfo.Type = EnumRevisionType.enDirectory;

            return new DiffChanged(revInfo, 0, path, 1, Difference.DiffNodeStatus.Changed);
        }

        /// <summary>
        /// Each call creates a new temporary subdirectory as the workspace root, so the two tests
        /// never share files.
        /// </summary>
        static WorkspaceInfo Workspace()
        {
            return new WorkspaceInfo("wk", System.IO.Directory.CreateTempSubdirectory().FullName,
                Guid.NewGuid(), WorkspaceInfo.WorkspaceType.Standard);
        }

        // Every method answers its type's default; the one named throws as a broken tree would.
        static T Answer<T>(string failing)
        {
            // T must be an interface; the generated proxy type derives from Answers, so Answers
            // cannot be sealed.
            T result = DispatchProxy.Create<T, Answers>();
            ((Answers)(object)result).Failing = failing;
            return result;
        }

        /// <summary>
        /// Reports cancelled only after the progress has a nonzero total and the completed count
        /// has reached it, so with a total of 3 it stays false until 3 are completed.
        /// </summary>
        class CancelWhenDone : ICancellableOperation
        {
            internal FastUpdateApplierProgress Progress;

            public bool IsCancelled()
            {
                // Without the total > 0 check, a fresh progress would give 0 >= 0 and cancel
                // before any change is counted.
                return Progress.GetTotal() > 0 && Progress.GetCompleted() >= Progress.GetTotal();
            }
        }

        public class Answers : DispatchProxy
        {
            public string Failing;

            /// <summary>
            /// Runs for every interface call on the proxy; the match is on the method name alone,
            /// so every overload of that name throws.
            /// </summary>
            protected override object Invoke(MethodInfo targetMethod, object[] args)
            {
                if (targetMethod.Name == Failing)
                    throw new IOException("The tree entry cannot be read");

                Type type = targetMethod.ReturnType;
                // Value types get a default instance (false, 0, an empty struct); void and
                // reference types get null, and void is excluded because Activator cannot create
                // it.
                return type.IsValueType && type != typeof(void) ? Activator.CreateInstance(type) : null;
            }
        }
    }
}
