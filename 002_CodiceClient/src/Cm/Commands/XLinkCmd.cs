/*
 * Runs the xlink console command. It checks the allowed options, parses them with XlinkParameters,
 * and finds the workspace and the repository of the xlink's parent directory. It then runs show,
 * add rules, delete rules, create or edit through XLinkCmdImpl and prints "path --> data". For
 * create and edit, the branch, changeset or label argument is first resolved to a changeset spec;
 * a branch or label maps to the changeset it records, and a target that doesn't exist raises an
 * exception. Usage and lookup failures return 1, and success returns 0.
 */
using System;

using Codice.Client.BaseCommands;
using Codice.Client.Cm.Commands.Parameters;
using Codice.Client.Common;
using Codice.Client.Common.Xlinks;
using Codice.Client.Commands;
using Codice.Client.Commands.Xlinks;
using Codice.CM.Common;
using Codice.CM.Common.Tree;

namespace Codice.Client.Cm.Commands
{
    class XLinkCmd : BaseConsoleCmd
    {
        protected override string DoGetDescription()
        {
            return CmHelpLocalization.GetString("CMD_DESCRIPTION_XLINK");
        }

        protected override string DoGetUsage()
        {
            return CmHelpLocalization.GetString("CMD_USAGE_XLINK");
        }

        protected override string DoGetHelp()
        {
            return CmHelpLocalization.GetString("CMD_HELP_XLINK");
        }

        public override int Execute(CommandLineArguments cla)
        {
            ICmdNotifier notifier = this;

            // Every flag that XlinkParameters reads appears in this list.
            String[] while_aux = new string[] {
                "-e", "--edit", "-w", "--writable",
                "--relativeserver", "-rs", "--relativerepository", "-rr",
                "-s", "--show", "-ar", "--addrules", "-dr", "--deleterules" };
            string message;

            if (!CheckCommandOptions.Check(cla, while_aux, out message))
            {
                notifier.NotifyError(message);
                notifier.NotifyError(GetUsage(cla));
                return 1;
            }

            XlinkUserOptions userOptions = new XlinkParameters().GetUserOptions(cla);

            // A null result carries no specific reason, so only the usage text is printed.
            if (userOptions == null)
            {
                notifier.NotifyError(GetUsage(cla));
                return 1;
            }

            userOptions.Path = Platform.GetPath(userOptions.Path);

            // The repository that owns the parent directory, not the xlink path itself, serves as
            // the parent repository for every action.
            string parentPath = System.IO.Path.GetDirectoryName(userOptions.Path);

            WorkspaceInfo wkInfo = GetWorkspaceFromPath(userOptions.Path);
            RepositoryInfo parentRepInfo = GetRepositoryFromPath(wkInfo, parentPath);

            // A null repository means the parent directory isn't under a known workspace.
            if (parentRepInfo == null)
            {
                notifier.NotifyError(CommonTypesLocalization.GetString(
                    CommonTypesLocalization.Name.ItempathNotInWk, userOptions.Path));
                return 1;
            }

            ClientXlink xlink = PerformAction(
                wkInfo, notifier, userOptions, parentRepInfo, UnityOrgResolver);

            // A null xlink gives exit code 1 with no further output from this method.
            if (xlink == null)
                return 1;

            PrintXlinkInfo(notifier, userOptions.Path, parentRepInfo, xlink, new BranchResolver());

            return 0;
        }

        private static ClientXlink PerformAction(
            WorkspaceInfo wkInfo,
            ICmdNotifier notifier,
            XlinkUserOptions userOptions,
            RepositoryInfo parentRepInfo,
            IUnityOrgResolver unityOrgResolver)
        {
            XLinkCmdImpl impl = new XLinkCmdImpl(notifier);

            // Show, AddRules and DeleteRules return before the target is resolved, so they need no
            // branch, changeset or label.
            if (userOptions.Action == XlinkAction.Show)
                return impl.GetXlink(wkInfo, userOptions.Path);

            if (userOptions.Action == XlinkAction.AddRules)
                return impl.AddXlinkExpansionRules(
                    wkInfo, userOptions.Path, userOptions.Rules,
                    parentRepInfo);

            if (userOptions.Action == XlinkAction.DeleteRules)
                return impl.RemoveXlinkExpansionRules(
                    wkInfo, userOptions.Path, userOptions.Rules,
                    parentRepInfo);

            // For Create, Edit and CsetEdit, the target is resolved first, and this throws if the
            // branch, label or changeset doesn't exist.
            ChangesetSpec csetSpec = GetChangesetSpec(
                 wkInfo, parentRepInfo, userOptions.Path, userOptions.BranchOrCsetOrLabel,
                 unityOrgResolver);

            XLinkCmdImpl.XlinkParams xlinkParams = 
                BuildXlinkParams(
                   wkInfo, userOptions, csetSpec, impl, parentRepInfo, 
                   unityOrgResolver);

            // Writable xlinks are limited to the root "/"; for CsetEdit the root and the writable
            // flag come from the existing xlink, not from the command line.
            if (xlinkParams.bWritable &&
                xlinkParams.rootPath != "/")
            {
                notifier.NotifyMessage("Only xlinks to root (/) are currently supported for writable Xlinks");
                return null;
            }

            if (userOptions.Action == XlinkAction.Create)
                return impl.CreateXlink(xlinkParams);

            if (userOptions.Action == XlinkAction.Edit ||
                userOptions.Action == XlinkAction.CsetEdit)
            {
                return impl.EditXlink(xlinkParams);
            }
            return null;
        }

        /// <summary>
        /// Fills XlinkParams for creation or edition. For CsetEdit, the root and the three flags
        /// are copied from the existing xlink so that only the target changes, and no expansion
        /// rules are parsed. In every other case, the root, flags and rules come from the command
        /// line.
        /// </summary>
        static XLinkCmdImpl.XlinkParams BuildXlinkParams(
           WorkspaceInfo wkInfo,
           XlinkUserOptions userOptions,
           ChangesetSpec csetSpec,
           XLinkCmdImpl impl,
           RepositoryInfo parentRepInfo,
           IUnityOrgResolver unityOrgResolver)
        {
            XLinkCmdImpl.XlinkParams xlinkParams =
                new XLinkCmdImpl.XlinkParams();

            xlinkParams.wkInfo = wkInfo;
            xlinkParams.path = userOptions.Path;
            xlinkParams.csetSpec = csetSpec;
            xlinkParams.parentRepInfo = parentRepInfo;

            if (userOptions.Action == XlinkAction.CsetEdit)
            {
                ClientXlink xlink = impl.GetXlink(wkInfo, xlinkParams.path);
                xlinkParams.rootPath = xlink.Root;
                xlinkParams.bWritable = xlink.Writable;
                xlinkParams.bRelativeServer = xlink.RelativeServer;
                xlinkParams.bRelativeRepository = xlink.RelativeRepository;
                return xlinkParams;
            }

            xlinkParams.rootPath = userOptions.RootPath;
            xlinkParams.bWritable = userOptions.bWritable;
            xlinkParams.bRelativeRepository = userOptions.bRelativeRepository;
            xlinkParams.bRelativeServer = userOptions.bRelativeServer;
            // Rules, which may be null, are parsed against both the parent repository spec and the
            // target changeset's repository spec.
            xlinkParams.expansionRules = new XlinkRulesParser().GetExpansionRules(
                userOptions.Rules,
                parentRepInfo.GetRepSpec(),
                csetSpec.repSpec,
                true,
                unityOrgResolver);

            return xlinkParams;
        }

        static void PrintXlinkInfo(
            ICmdNotifier notifier,
            string path,
            RepositoryInfo parentRepInfo,
            ClientXlink xlink,
            BranchResolver brResolver)
        {
            // xlink path --> serverpath:br:/main
            HumanReadableXlinkDataGenerator hrXlinkDataGen =
                new HumanReadableXlinkDataGenerator(brResolver);

            // The xlink data is generated relative to the parent repository spec.
            notifier.NotifyMessage(string.Format("{0} --> {1}",
                path, hrXlinkDataGen.GetXlinkData(
                    parentRepInfo.GetRepSpec(), xlink)));
        }

        /// <summary>
        /// Tries the argument as a changeset spec first. A changeset that exists is returned as is,
        /// one that doesn't exist throws CHANGESET_DOESNTEXIST, and an argument that isn't a
        /// changeset spec falls through to branch and label parsing. The spec generator uses the
        /// repository of the xlink path itself, while existence is checked against the parent
        /// repository.
        /// </summary>
        static ChangesetSpec GetChangesetSpec(
            WorkspaceInfo wkInfo, RepositoryInfo parentRepInfo,
            string path, string objSpec,
            IUnityOrgResolver unityOrgResolver)
        {
            SpecGenerator spg = new SpecGenerator(
            GetRepositoryFromPath(wkInfo, path));

            ChangesetSpec csetSpec = spg.GenChangesetSpec(false, objSpec, unityOrgResolver);

            SpecResolver spr = new SpecResolver(parentRepInfo);

            if (csetSpec == null)
                return GetChangesetSpecFromBranchOrMarkerSpec(
                    wkInfo, spg, spr, path, objSpec, unityOrgResolver);

            if (ExistChangeset(spr, csetSpec))
                return csetSpec;

            throw new CmException("CHANGESET_DOESNTEXIST", csetSpec.csNumber);
        }

        static ChangesetSpec GetChangesetSpecFromBranchOrMarkerSpec(
            WorkspaceInfo wkInfo, SpecGenerator spg, SpecResolver spr,
            string path, string objSpec,
            IUnityOrgResolver unityOrgResolver)
        {
            // not a changeset, so it can be either a branch or a label
            // need to get the changeset from the branch or label

            ChangesetSpec cSpec = new ChangesetSpec();

            // Branch parsing comes before label parsing, so an argument accepted by both parsers
            // is treated as a branch.
            BranchSpec brSpec = spg.GenBranchSpec(true, objSpec, unityOrgResolver);
            if (brSpec != null)
            {
                cSpec.repSpec = brSpec.repSpec;
                cSpec.csNumber = GetChangesetNumberFromBranchSpec(wkInfo, path, brSpec);
                // The branch's changeset number is then checked to exist as a changeset in the
                // parent repository.
                CheckChangesetSpec(spr, cSpec, objSpec, cSpec.csNumber);
                return cSpec;
            }

            MarkerSpec lbSpec = spg.GenMarkerSpec(false, objSpec, unityOrgResolver);
            if (lbSpec == null)
                spg.ExceptIncorrectSpec(objSpec);

            cSpec.repSpec = lbSpec.repSpec;
            cSpec.csNumber = GetChangesetNumberFromMarkerSpec(wkInfo, path, lbSpec);

            CheckChangesetSpec(spr, cSpec, objSpec, cSpec.csNumber);

            return cSpec;
        }

        static long GetChangesetNumberFromMarkerSpec(
            WorkspaceInfo wkInfo, string path, MarkerSpec lbSpec)
        {
            MarkerInfo lbInfo =
                GetObjectInfoFromSpec(wkInfo, path, lbSpec) as MarkerInfo;

            if (lbInfo == null)
                throw new CmException("LABEL_DOESNTEXIST", lbSpec.markerName);

            return lbInfo.Changeset;
        }

        static long GetChangesetNumberFromBranchSpec(
            WorkspaceInfo wkInfo, string path, BranchSpec brSpec)
        {
            BranchInfo brInfo =
                GetObjectInfoFromSpec(wkInfo, path, brSpec) as BranchInfo;

            if (brInfo == null)
                throw new CmClientException("BRANCH_DOESNOTEXIST", brSpec.GetPrintableName());

            return brInfo.Changeset;
        }

        /// <summary>
        /// Resolves the object in the repository of the path's parent directory, matching the
        /// parent repository used by Execute.
        /// </summary>
        static ObjectInfo GetObjectInfoFromSpec(
            WorkspaceInfo wkInfo,
            string path,
            ObjectSpec spec)
        {
            string parentPath = System.IO.Path.GetDirectoryName(path);

            RepositoryInfo parentRepInfo = GetRepositoryFromPath(wkInfo, parentPath);

            SpecResolver spr = new SpecResolver(parentRepInfo);

            return spr.GetObjectInfoFromSpec(spec);
        }

        /// <summary>
        /// The error reports both the user's spec string and the changeset number it resolved to.
        /// </summary>
        static void CheckChangesetSpec(
            SpecResolver spr, ChangesetSpec spec, string strSpec, long csetId)
        {
            if(ExistChangeset(spr, spec))
                return;

            throw new CmClientException(
                    "BRANCH_OR_MARKER_CHANGESET_DOESNTEXIST",
                    strSpec, csetId);
        }

        static bool ExistChangeset(
            SpecResolver spr, ChangesetSpec csetSpec)
        {
            // Existence means the resolver returned any object info.
            return spr.GetObjectInfoFromSpec(csetSpec) != null;
        }
    }
}
