/*
 * Follows a fast update through its stages and lets another thread cancel it, with all state under
 * one lock. When built with a notifier, it creates one progress object for each FastUpdateStage
 * value. The compiling, calculating, cancelling and finished stages get a FastUpdateProgress
 * without a notifier, which only carries a localized description; applying changes gets a
 * FastUpdateApplierProgress. Each NextFastUpdateStage call moves the current stage and sends a
 * STAGE message with that stage's description. Cancel moves to Cancelling, after which only
 * Finished is accepted.
 */
using System;
using System.Collections.Generic;

using Codice.Utils;
using Codice.CM.Common;
using Codice.Client.Commands;

namespace Codice.Client.BaseCommands
{
    public class FastUpdateProgress : ICancellableOperation, IFastUpdateProgress
    {
        internal FastUpdateProgress(ICmdNotifier notifier)
        {
            mNotifier = notifier;

            // Without a notifier the stage table stays empty; this is how the per-stage
            // description holders are built, and it keeps them from calling BuildStages again.
            if (mNotifier != null)
            {
                BuildStages();
            }
        }

        public string GetDescription()
        {
            lock (mSyncLock)
            {
                return mDescription;
            }
        }

        public void SetDescription(string description)
        {
            lock (mSyncLock)
            {
                mDescription = description;
            }
        }

        public bool IsCancelled()
        {
            lock (mSyncLock)
            {
                return mbIsCancelled;
            }
        }

        public void Cancel()
        {
            lock (mSyncLock)
            {
                // Repeated calls are ignored, so Cancelling is entered and announced only once.
                if (mbIsCancelled)
                    return;

                mbIsCancelled = true;

                NextFastUpdateStage(FastUpdateStage.Cancelling);
            }
        }

        internal IFastUpdateProgress GetCurrentProgress()
        {
            lock (mSyncLock)
            {
                IFastUpdateProgress progress;
                // Returns null when no stages were built, that is, when there is no notifier.
                if (mStages.TryGetValue(mCurrentStage, out progress))
                    return progress;

                return null;
            }
        }

        internal bool NextFastUpdateStage(FastUpdateStage newStage)
        {
            lock (mSyncLock)
            {
                bool bResult = DoNextFastUpdateStage(newStage);

                // Notifies even when the move was refused, reporting the stage that is still
                // current.
                NotifyCurrentStage();

                return bResult;
            }
        }

        FastUpdateStage GetCurrentStage()
        {
            lock (mSyncLock)
            {
                return mCurrentStage;
            }
        }

        bool DoNextFastUpdateStage(FastUpdateStage newStage)
        {
            lock (mSyncLock)
            {
                // Once in Cancelling, every stage except Finished is refused and false is
                // returned, so later stage changes from the running update cannot replace
                // Cancelling.
                if (mCurrentStage == FastUpdateStage.Cancelling
                    && newStage != FastUpdateStage.Finished)
                {
                    return false;
                }

                mCurrentStage = newStage;
                return true;
            }
        }

        void BuildStages()
        {
            foreach (FastUpdateStage stage in
                Enum.GetValues(typeof(FastUpdateStage)))
            {
                // Enum.GetValues covers every FastUpdateStage value, so each value needs a case in
                // BuildProgressForStage, or construction with a notifier throws.
                mStages.Add(stage, BuildProgressForStage(stage));
            }
        }

        IFastUpdateProgress BuildProgressForStage(FastUpdateStage stage)
        {
            switch (stage)
            {
                case FastUpdateStage.CompilingInfo:
                case FastUpdateStage.CalculatingChanges:
                case FastUpdateStage.Cancelling:
                case FastUpdateStage.Finished:
                    return BuildInifinteProgressForStage(stage);
                case FastUpdateStage.ApplyingChanges:
                    return BuildFastUpdateApplierProgress();
                default:
                    throw new NotImplementedException(
                        string.Format("Step {0} progress is not implemeted",
                            stage.ToString()));
            }
        }

        FastUpdateProgress BuildInifinteProgressForStage(FastUpdateStage stage)
        {
            FastUpdateProgress infiniteProgress = new FastUpdateProgress(null);
            infiniteProgress.SetDescription(
                FastUpdateStageLocalizer.GetLocalizedStage(stage));

            return infiniteProgress;
        }

        IFastUpdateProgress BuildFastUpdateApplierProgress()
        {
            return new FastUpdateApplierProgress(mNotifier);
        }

        void NotifyCurrentStage()
        {
            if (mNotifier == null)
                return;

            IFastUpdateProgress progress = GetCurrentProgress();

            FastUpdateStage stage = GetCurrentStage();

            // progress is non-null here: the notifier check above means BuildStages ran and filled
            // in every stage.
            string description = progress.GetDescription();

            mNotifier.NotifyRawMessage(
                description, new object[] {
                    "STAGE",
                    stage.ToString(),
                    description});
        }

        bool mbIsCancelled;

        string mDescription;

        Dictionary<FastUpdateStage, IFastUpdateProgress>
            mStages = new Dictionary<FastUpdateStage, IFastUpdateProgress>();

        /// <summary>
        /// The update starts in CompilingInfo; this first stage is not announced, only later
        /// transitions are.
        /// </summary>
        FastUpdateStage mCurrentStage = FastUpdateStage.CompilingInfo;

        object mSyncLock = new object();

        ICmdNotifier mNotifier;
    }
}
