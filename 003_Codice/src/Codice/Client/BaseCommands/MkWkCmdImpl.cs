/*
 * Creates dynamic, temporary and standard workspaces. Each method builds a WorkspaceInfo with a
 * new Guid and passes it to the workspace handler from CmConnection, then uses the WorkspaceInfo
 * the handler returns. Dynamic and standard creation check the name and path sizes first and run
 * "before" triggers ahead of the handler call and "after" triggers once it succeeds. Temporary
 * creation skips both the checks and the triggers. Standard creation sets the selector as a
 * separate step and removes the new workspace again if that step fails.
 */
using System;
using System.IO;
using Codice.LogWrapper;

using Codice.CM.Common;
using Codice.CM.Common.Tree;

using Codice.Utils;

using Codice.Client.Commands;
using Codice.Client.BaseCommands.Triggers;
using Codice.Client.Common;
using Codice.Client.Commands.WkTree;

namespace Codice.Client.BaseCommands
{
    public class MkWkCmdImpl : CmdImpl
    {
        public MkWkCmdImpl(ICmdNotifier notifier)
            : base(notifier)
        {
        }

        /// <summary>
        /// Prepares the local directory and parses the tree spec, which must be a BranchSpec,
        /// ChangesetSpec or MarkerSpec that resolves to an existing object. Otherwise it throws
        /// CmClientException with the incorrect-treespec or not-found key, and this happens before
        /// any trigger runs or the handler is called.
        /// </summary>
        public WorkspaceInfo MkDynamicWorkspace(
            string wkPath,
            string wkName,
            string initialTreeSpec,
            IUnityOrgResolver unityOrgResolver)
        {
            WorkspaceInfo.WorkspaceType wkType =
                WorkspaceInfo.WorkspaceType.Dynamic;

            var wkId = Guid.NewGuid();

            var wkInfo = new WorkspaceInfo(wkName, wkPath, wkId, wkType);

            // Runs before any directory is created, so an oversized or invalid name or path fails
            // without touching the disk.
            CheckArguments(wkInfo.Name, wkInfo.ClientPath);

            bool isNetworkSharePath =
                PlasticNetworkShare.IsNetworkSharePath(wkPath);

            // Network share paths skip both the local directory preparation and the Windows path
            // normalization further down.
            if (!isNetworkSharePath)
            {
                DynamicWorkspaceDirectory.CreateParentIfItDoesntExist(wkPath);

                DynamicWorkspaceDirectory.CleanDirectoryIfExistsAndEmpty(wkPath);
            }

            // A bare Windows root volume path is replaced by a path built from its volume id.
            if (PathHelper.IsWindowsRootVolume(wkInfo.ClientPath))
                wkInfo.ClientPath = FixWindowsRootVolumePath.Fix(PathHelper.GetVolumeId(wkInfo.ClientPath));

            var specGenerator = new SpecGenerator();

            RepObjectSpec spec = specGenerator.GetObjectSpec(
                initialTreeSpec,
                unityOrgResolver) as RepObjectSpec;

            // The "as" cast yields null when the parsed spec is not a RepObjectSpec, which is
            // reported the same way as a spec of the wrong kind.
            if (spec == null)
            {
                throw new CmClientException(
                    "MKWORKSPACE_DYNAMIC_INCORRECT_TREESPEC", initialTreeSpec);
            }

            if (!(spec is BranchSpec) &&
                !(spec is ChangesetSpec) &&
                !(spec is MarkerSpec))
            {
                throw new CmClientException(
                    "MKWORKSPACE_DYNAMIC_INCORRECT_TREESPEC", initialTreeSpec);
            }

            var specResolver = new SpecResolver();

            ObjectInfo objectInfo = specResolver.GetObjectInfoFromSpec(spec);

            if (objectInfo == null)
            {
                throw new CmClientException(
                    "MKWORKSPACE_DYNAMIC_TREESPEC_NOTFOUND", initialTreeSpec);
            }

            // Makes the path absolute and lowercases its first character, so "C:\wk" becomes
            // "c:\wk". This runs after the root-volume fix, so the fixed path is normalized too.
            if (PlatformIdentifier.IsWindows() && !isNetworkSharePath)
            {
                wkInfo.ClientPath = Path.GetFullPath(wkInfo.ClientPath);

                wkInfo.ClientPath = string.Concat(
                    char.ToLower(wkInfo.ClientPath[0]).ToString(),
                    wkInfo.ClientPath.Substring(1));
            }

            TriggerManager.RunCreateDynamicWorkspaceTriggers(
                EnumTriggerEventType.before, wkInfo, spec, initialTreeSpec);

            var wkHandler = CmConnection.Get().GetWorkspaceHandler();
            // The handler's WorkspaceInfo replaces the local one, and the "after" triggers and the
            // caller both receive the returned instance.
            wkInfo = wkHandler.CreateDynamicWorkspace(wkInfo, initialTreeSpec);

            TriggerManager.RunCreateDynamicWorkspaceTriggers(
                EnumTriggerEventType.after, wkInfo, spec, initialTreeSpec);

            return wkInfo;
        }

        /// <summary>
        /// Places the workspace in a Guid-named folder under the system temp path. It passes false
        /// for the empty-selector flag and calls SetSelector no matter what
        /// bSelectorAlreadyPopulated reports.
        /// </summary>
        public WorkspaceInfo MkTemporaryWorkspace(string wkName, string selector)
        {
            var wkId = Guid.NewGuid();

            string wkPath = Path.Combine(
                Path.GetTempPath(), wkId.ToString());

            Directory.CreateDirectory(wkPath);

            var wkInfo = new WorkspaceInfo(
                wkName, Platform.GetPath(wkPath), wkId,
                WorkspaceInfo.WorkspaceType.Temporary);

            var wkHandler = CmConnection.Get().GetWorkspaceHandler();
            bool bSelectorAlreadyPopulated;
            wkInfo = wkHandler.CreateWorkspace(wkInfo, false, out bSelectorAlreadyPopulated);

            var selectorHandler = CmConnection.Get().GetSelectorHandler();
            selectorHandler.SetSelector(wkInfo, selector);

            return wkInfo;
        }

        /// <summary>
        /// The directory is created before the "before" triggers run, so it already exists even if
        /// a trigger or the handler then fails.
        /// </summary>
        public WorkspaceInfo MkWorkspace(string wkPath, string wkName, string selector)
        {
            CheckArguments(wkName, wkPath);

            Directory.CreateDirectory(wkPath);

            var wkInfo = new WorkspaceInfo(
                wkName, Platform.GetPath(wkPath), Guid.NewGuid(),
                WorkspaceInfo.WorkspaceType.Standard);

            TriggerManager.RunCreateWorkspaceTriggers(
                EnumTriggerEventType.before, wkInfo, selector);

            var wkHandler = CmConnection.Get().GetWorkspaceHandler();
            // A null or empty selector is passed to the handler as a flag and also skips the
            // SetSelector step below.
            bool bIsEmptySelector = string.IsNullOrEmpty(selector);
            bool bSelectorAlreadyPopulated;
            wkInfo = wkHandler.CreateWorkspace(wkInfo, bIsEmptySelector, out bSelectorAlreadyPopulated);

            // The selector is written only when the handler has not already populated it and one
            // was given.
            if (!bSelectorAlreadyPopulated && !bIsEmptySelector)
            {
                try
                {
                    var selectorHandler = CmConnection.Get().GetSelectorHandler();
                    selectorHandler.SetSelector(wkInfo, selector);
                }
                catch
                {
                    // Removes the half-created workspace, then "throw;" rethrows the original
                    // exception with its stack trace intact.
                    TryToDeleteWorkspace(wkInfo, wkHandler);
                    throw;
                }
            }

            TriggerManager.RunCreateWorkspaceTriggers(
                EnumTriggerEventType.after, wkInfo, selector);

            return wkInfo;
        }

        /// <summary>
        /// Catches and logs any deletion failure as a warning, so a cleanup error cannot replace
        /// the exception that MkWorkspace is rethrowing.
        /// </summary>
        void TryToDeleteWorkspace(
            WorkspaceInfo wkInfo,
            IWorkspaceHandler wkHandler)
        {
            try
            {
                wkHandler.DeleteWorkspace(wkInfo, false);
            }
            catch (Exception ex)
            {
                mLog.WarnFormat(
                    "Workspace {0} cannot be deleted. Error: {1}",
                    wkInfo.ClientPath, ex.Message);
            }
        }

        /// <summary>
        /// Checks the name length against the database name field size, then the object-name rules,
        /// then the path length against the database path field size.
        /// </summary>
        static void CheckArguments(string wkName, string wkPath)
        {
            ArgumentsCheck.CheckFieldSize(
                wkName,
                LocalizedField.GetWkNameField(),
                ArgumentsCheck.DB_SIZE_NAME_FIELD);

            ArgumentsCheck.CheckObjectName(
                wkName, LocalizedField.GetWkNameField());

            ArgumentsCheck.CheckFieldSize(
                wkPath,
                LocalizedField.GetWkPathField(),
                ArgumentsCheck.DB_SIZE_PATH_FIELD);
        }

        static readonly ILog mLog = LogManager.GetLogger("MkWkCmdImpl");
    }
}
