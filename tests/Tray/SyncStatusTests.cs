/*
 * Checks how SyncStatus picks the workspace sync the tray reports. Syncs queue in start order, and
 * GetCurrentProgress reports the earliest one still in the queue. Ending a waiting sync removes it
 * without disturbing the order, and ending the shown one hands over to the next. Setting the
 * uploading stage on a sync is what makes it count as updating servers and syncing content.
 */
using Codice.Client.GameUI.Checkin;
using VcsTray.CloudDrive;
using Xunit;

namespace Codice.Tests.Tray
{
    public class SyncStatusTests
    {
        [Fact]
        public void TrayShowsFirstRunningSyncAndTheNextWaitingOneWhenItEnds()
        {
            SyncStatus status = new SyncStatus(false);

            SyncStatus.WorkspaceProgress first = status.StartWorkspaceSync("acme", "/wk/a");
            SyncStatus.WorkspaceProgress second = status.StartWorkspaceSync("acme", "/wk/b");
            SyncStatus.WorkspaceProgress third = status.StartWorkspaceSync("acme", "/wk/c");

            // Only the first sync gets an upload stage, so the second reports no content syncing
            // once it is shown.
            first.SetUploadingStage(new UploadOperation(), new CheckinProgress());
            SyncStatus.Progress progress = status.GetCurrentProgress();
            Assert.Same(first, progress.WorkspaceProgress);
            Assert.True(progress.IsUpdatingServers);
            Assert.True(progress.IsSyncingWorkspaceContent);
            Assert.True(first.IsOperationRunning());

            // A waiting sync that ends leaves the queue in order; the shown one hands over.
            status.EndWorkspaceSync(third);
            // With third already gone, ending first leaves second at the head of the queue.
            status.EndWorkspaceSync(first);
            Assert.Same(second, status.GetCurrentProgress().WorkspaceProgress);
            Assert.False(status.GetCurrentProgress().IsSyncingWorkspaceContent);

            status.EndWorkspaceSync(second);
            // An empty queue gives a progress with no workspace and nothing updating.
            Assert.Null(status.GetCurrentProgress().WorkspaceProgress);
            Assert.False(status.GetCurrentProgress().IsUpdatingServers);
        }

        class UploadOperation : IPartialCheckinOperation
        {
            public void UpdateCurrentUploadBlock()
            {
            }
        }
    }
}
