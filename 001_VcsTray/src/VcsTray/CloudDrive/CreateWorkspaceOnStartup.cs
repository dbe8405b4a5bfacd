/*
 * Creates a workspace during startup that has no cloud project connection. It can optionally
 * target a branch given as a full branch spec. The spec is resolved to repository and branch info
 * first, and a resolution failure throws before any workspace creation begins. CreateWorkspace.Run
 * then gets the data with no saved configuration, a progress sink that only writes to the log, and
 * a notifier. On success the notifier hands the supplied cloud drive start action to the startup
 * timer span. On error it only logs, and the action is never handed over.
 */
using System;
using System.Collections.Generic;

using Codice.Client.Common;
using Codice.CM.Common;
using Codice.LogWrapper;

using AppUiFramework.Theme;

using PlasticGui;

using VcsTray.CloudDrive.Welcome.Operations;

namespace VcsTray.CloudDrive
{
    internal static class CreateWorkspaceOnStartup
    {
        internal static void CreateUnConnectedWorkspace(
            TraceTimer.Span  startupTimer,
            string workspaceName,
            string belbenexConnectionTarget,
            Action startCloudDriveAction)
        {
            // A null spec leaves repository and branch null in the data, so the workspace gets no
            // branch target. A non-null spec that cannot be resolved throws CmException from
            // BuildBranchTargetForSpec instead.
            BranchTarget tgt = belbenexConnectionTarget == null ?
                null : BuildBranchTargetForSpec(belbenexConnectionTarget, new SpecResolver());

            CreateWorkspace.Data data = new CreateWorkspace.Data(
                UserInfo.Get().GetCurrentUserName(),
                ClientConfig.Get().GetWorkspaceServer(),
                projectName: null, // CreateWorkspaceOnStartup creates a non-connected workspace
                workspaceName,
                tgt == null ? null : tgt.RepInfo,
                tgt == null ? null : tgt.BranchInfo,
                new List<SEID>()); // CreateWorkspaceOnStartup doesn't create a "remember" server

            CreateWorkspace.Run(data,
                CmConnection.Get(),
                saveConfiguration: null, // CreateWorkspaceOnStartup creates a non-connected workspace
                new ProgressControls(),
                new Notify(startupTimer, startCloudDriveAction));
        }

        /// <summary>
        /// Parses the spec through the connection's org resolver. A parse exception is logged and
        /// becomes CmException "INCORRECT_SPEC", as does a spec that parses to something other than
        /// a BranchSpec, because the "as" cast yields null. Repository and branch info must both
        /// resolve, or "DOES_NOT_EXIST" is thrown with the spec.
        /// </summary>
        static BranchTarget BuildBranchTargetForSpec(string fullBrSpec, SpecResolver specResolver)
        {
            SpecGenerator specGenerator = new SpecGenerator();

            BranchSpec branchSpec = null;
            try
            {
                branchSpec = specGenerator.GetObjectSpec(
                    fullBrSpec, CmConnection.Get().UnityOrgResolver) as BranchSpec;
            }
            catch (Exception ex)
            {
                mLog.ErrorFormat("Cannot resolve branch spec {0}: {1}", fullBrSpec, ex.Message);
                mLog.DebugFormat(ex.StackTrace);
            }

            if (branchSpec == null)
                throw new CmException("INCORRECT_SPEC");

            RepositoryInfo repInfo = specResolver.GetRepInfo(branchSpec.repSpec);
            BranchInfo branchInfo = specResolver.GetObjectInfoFromSpec(branchSpec) as BranchInfo;
            if (branchInfo == null || repInfo == null)
                throw new CmException("DOES_NOT_EXIST", fullBrSpec);

            return new BranchTarget(repInfo, branchInfo);
        }

        static readonly ILog mLog = LogManager.GetLogger("App");

        /// <summary>
        /// Maps each progress callback to a log call at a matching level. HideProgress does
        /// nothing.
        /// </summary>
        class ProgressControls : IProgressControls
        {
            void IProgressControls.ShowProgress(string message)
            {
                mLog.Debug(message);
            }

            void IProgressControls.HideProgress()
            {
            }

            void IProgressControls.ShowNotification(string message)
            {
                mLog.Info(message);
            }

            void IProgressControls.ShowError(string message)
            {
                mLog.Error(message);
            }

            void IProgressControls.ShowWarning(string message)
            {
                mLog.Warn(message);
            }

            void IProgressControls.ShowSuccess(string message)
            {
                mLog.Debug(message);
            }
        }

        class Notify : CreateWorkspace.INotify
        {
            internal Notify(TraceTimer.Span startupTimer, Action startCloudDriveAction)
            {
                mStartupTimer = startupTimer;
                mStartCloudDriveAction = startCloudDriveAction;
            }

            void CreateWorkspace.INotify.Error(string message)
            {
                mLog.ErrorFormat("Error creating workspace on startup. Error: {0}", message);
            }

            /// <summary>
            /// Does not invoke the start action here. It passes the action, with a descriptive
            /// label, to the startup timer span's Add.
            /// </summary>
            void CreateWorkspace.INotify.Success()
            {
                mStartupTimer.Add(
                    "Start cloud drive thread after creating workspace", mStartCloudDriveAction);
            }

            readonly Action mStartCloudDriveAction;
            readonly TraceTimer.Span mStartupTimer;
        }

        /// <summary>
        /// Pairs resolved repository and branch info. The only shown construction happens after
        /// both are checked as non-null.
        /// </summary>
        class BranchTarget
        {
            internal readonly RepositoryInfo RepInfo;
            internal readonly BranchInfo BranchInfo;

            internal BranchTarget(
                RepositoryInfo repInfo,
                BranchInfo branchInfo)
            {
                RepInfo = repInfo;
                BranchInfo = branchInfo;
            }
        }
    }
}
