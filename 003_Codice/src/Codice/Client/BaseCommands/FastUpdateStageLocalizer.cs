/*
 * Maps each update stage to its localized display text. Each stage has its own getter, which
 * fetches the string from BaseCommandsLocalization on first use and keeps it in a static field, so
 * later calls return the cached string without a new lookup.
 */
using System;

using Codice.Client.BaseCommands.BranchExplorer;

namespace Codice.Client.BaseCommands
{
    internal static class FastUpdateStageLocalizer
    {
        internal static string GetLocalizedStage(FastUpdateStage stage)
        {
            switch (stage)
            {
                case FastUpdateStage.CompilingInfo:
                    return GetCompilingInfoStageStr();
                case FastUpdateStage.CalculatingChanges:
                    return GetCalculatingChangesStageStr();
                case FastUpdateStage.ApplyingChanges:
                    return GetApplyingChangesStageStr();
                case FastUpdateStage.Cancelling:
                    return GetCancellingStageStr();
                case FastUpdateStage.Finished:
                    return GetFinishedStageStr();
                default:
                    // A stage value with no case here throws NotSupportedException, so a new stage
                    // needs both a case and a getter.
                    throw new NotSupportedException();
            }
        }

        /// <summary>
        /// A null field means not loaded yet; if the lookup itself returns null, it is repeated on
        /// the next call.
        /// </summary>
        static string GetCompilingInfoStageStr()
        {
            if (mCompilingInfoStageStr == null)
                mCompilingInfoStageStr = BaseCommandsLocalization.GetString(
                    BaseCommandsLocalization.Name.FastUpdStageCompilingInfo);
            return mCompilingInfoStageStr;
        }

        static string GetCalculatingChangesStageStr()
        {
            if (mCalculatingChangesStageStr == null)
            {
                mCalculatingChangesStageStr = BaseCommandsLocalization.GetString(
                    BaseCommandsLocalization.Name.FastUpdStageCalculatingChanges);
            }
            return mCalculatingChangesStageStr;
        }

        static string GetApplyingChangesStageStr()
        {
            if (mApplyingChangesStageStr == null)
                mApplyingChangesStageStr = BaseCommandsLocalization.GetString(
                 BaseCommandsLocalization.Name.FastUpdStageApplyingChanges);
            return mApplyingChangesStageStr;
        }

        static string GetCancellingStageStr()
        {
            if (mCancellingStageStr == null)
                mCancellingStageStr = BaseCommandsLocalization.GetString(
                    BaseCommandsLocalization.Name.FastUpdStageCancelling);
            return mCancellingStageStr;
        }

        static string GetFinishedStageStr()
        {
            if (mFinishedStageStr == null)
                mFinishedStageStr = BaseCommandsLocalization.GetString(
                    BaseCommandsLocalization.Name.FastUpdStageFinished);
            return mFinishedStageStr;
        }

        /// <summary>
        /// One cache field per stage, shared by all callers for as long as the class is loaded.
        /// </summary>
        static string mCompilingInfoStageStr;
        static string mCalculatingChangesStageStr;
        static string mApplyingChangesStageStr;
        static string mCancellingStageStr;
        static string mFinishedStageStr;
    }
}
