/*
 * Tracks a sync's phases as an ordered list of SyncPhase for a caller that polls it. Push appends
 * a phase and marks the previous last one completed. Download, processing and upload phases are
 * also created lazily inside GetUpdates from the providers given to SetDownloadProgress and
 * SetUploadProgress. Result derives object and changeset counts from the Downloading, Importing
 * and Exporting phases. mLock guards the list, status, exception and cleaned flag.
 */
using System;
using System.Collections.Generic;

namespace Codice.Foreign
{
    public class StatusContainer
    {
        /// <summary>
        /// Each read refreshes the same SyncResult instance, giving 0 for any phase not yet
        /// present.
        /// </summary>
        public SyncResult Result
        {
            get
            {
                if (mSyncResult == null)
                    mSyncResult = new SyncResult();

                mSyncResult.Objects = GetCurrentFromIdentifier(PhaseIdentifier.Downloading);
                mSyncResult.PulledChangesets = GetCurrentFromIdentifier(PhaseIdentifier.Importing);
                mSyncResult.PushedChangesets = GetCurrentFromIdentifier(PhaseIdentifier.Exporting);
                return mSyncResult;
            }
        }

        public SyncReport PullReport
        {
            get { return mPullReport; }
        }

        public SyncReport PushReport
        {
            get { return mPushReport; }
        }

        public Exception Exception
        {
            get {
                lock (mLock)
                {
                   return mException;
                }
            }
            set {
                lock (mLock)
                {
                    mException = value;
                }
            }
        }

        public SyncStatus Status
        {
            get
            {
                lock (mLock)
                {
                    return mStatus;
                }
            }
            set
            {
                lock (mLock)
                {
                    mStatus = value;
                }
            }
        }

        public bool HasCleaned
        {
            get { lock (mLock) { return mbHasCleaned; }}
        }

        /// <summary>
        /// Returns unshown phases in list order, up to and including the first one not completed.
        /// That phase stays unshown so later calls return it again, while completed ones are marked
        /// shown and appear once. With [A done, B running], the first call returns A and B, and the
        /// next returns only B.
        /// </summary>
        public List<SyncPhase> GetUpdates()
        {
            // Runs first so that phases which became active since the last poll are included.
            CheckUncontrolledPhases();
            List<SyncPhase> result = new List<SyncPhase>();

            lock (mLock)
            {
                foreach (SyncPhase phase in mPhaseList)
                {
                    if (phase.IsShown)
                        continue;

                    result.Add(phase);

                    if (!phase.IsCompleted)
                        return result;

                    phase.SetAsShown();
                }
            }

            return result;
        }

        public void Push(SyncPhase phase)
        {
            lock (mLock)
            {
                // With [Downloading], pushing Processing completes Downloading; the very first
                // phase pushed completes nothing.
                mPhaseList.Add(phase);

                if (mPhaseList.Count == 1)
                    return;

                mPhaseList[mPhaseList.Count - 2].SetAsCompleted();
            }
        }

        public void Clean()
        {
            lock (mLock)
            {
                // Keeps only the first phase. On an empty list the count is -1 and RemoveRange
                // throws.
                mPhaseList.RemoveRange(1, mPhaseList.Count - 1);
                mbHasCleaned = true;
            }
        }

        internal void SetDownloadProgress(SyncPhase.IStatusProvider downloadProgress)
        {
            mDownloadProgress = downloadProgress;
        }

        internal void SetUploadProgress(SyncPhase.IStatusProvider uploadProgress)
        {
            mUploadProgress = uploadProgress;
        }

        void CheckUncontrolledPhases()
        {
            // The download check runs first, so the processing check in the same call can already
            // find a finished Downloading phase.
            CheckDownloadPhase();
            CheckProcessingPhase();
            CheckUploadPhase();
        }

        void CheckDownloadPhase()
        {
            if (!CheckNewRunningProgress(mDownloadProgress, PhaseIdentifier.Downloading))
                return;

            SyncPhase downloadPhase = new SyncPhase(
                PhaseIdentifier.Downloading, mDownloadProgress, false);

            Push(downloadPhase);
        }

        void CheckProcessingPhase()
        {
            // At most one Processing phase is created. It appears once Downloading's current
            // reaches its total, and pushing it completes Downloading.
            if (GetPhaseFromIdentifier(PhaseIdentifier.Processing) != null)
                return;

            SyncPhase downloadPhase = GetPhaseFromIdentifier(PhaseIdentifier.Downloading);

            if (downloadPhase == null)
                return;

            if (downloadPhase.Current != downloadPhase.Total)
                return;

            SyncPhase phase = new SyncPhase(PhaseIdentifier.Processing, true);
            Push(phase);
        }

        void CheckUploadPhase()
        {
            if (!CheckNewRunningProgress(mUploadProgress, PhaseIdentifier.Uploading))
                return;

            SyncPhase downloadPhase = new SyncPhase(
                PhaseIdentifier.Uploading, mUploadProgress, true);

            Push(downloadPhase);

            // No later push will complete the upload phase, so it is marked completed at once if
            // everything is already sent.
            if (mUploadProgress.GetCurrent() != mUploadProgress.GetTotal())
                return;

            downloadPhase.SetAsCompleted();
        }

        /// <summary>
        /// A provider yields a phase only once it is registered, reports a nonzero current, and no
        /// phase with that identifier exists yet.
        /// </summary>
        bool CheckNewRunningProgress(
            SyncPhase.IStatusProvider statusProvider, PhaseIdentifier phaseId)
        {
            if (statusProvider == null)
                return false;

            if (statusProvider.GetCurrent() == 0)
                return false;

            if (GetPhaseFromIdentifier(phaseId) != null)
                return false;

            return true;
        }

        internal SyncPhase GetPhaseFromIdentifier(PhaseIdentifier phaseIdentifier)
        {
            lock (mLock)
            {
                foreach (SyncPhase phase in mPhaseList)
                {
                    if (phase.Name != phaseIdentifier)
                        continue;

                    return phase;
                }

                return null;
            }
        }

        long GetCurrentFromIdentifier(PhaseIdentifier phaseIdentifier)
        {
            SyncPhase syncPhase = GetPhaseFromIdentifier(phaseIdentifier);

            if (syncPhase == null)
                return 0;

            return syncPhase.Current;
        }

        SyncResult mSyncResult;
        Exception mException;
        SyncPhase.IStatusProvider mDownloadProgress;
        SyncPhase.IStatusProvider mUploadProgress;

        List<SyncPhase> mPhaseList = new List<SyncPhase>();
        SyncStatus mStatus = SyncStatus.Nothing;
        readonly object mLock = new object();
        bool mbHasCleaned = false;

        readonly SyncReport mPullReport = new SyncReport();
        readonly SyncReport mPushReport = new SyncReport();
    }
}
