/*
 * Shows the ACL of each object spec given on the command line, as a short permission table by
 * default or as an inheritance tree with --extended, in text or XML. For each argument it resolves
 * the spec and, for secured paths, applies an optional branch filter. It then asks the security
 * handler on the spec's server to calculate the ACL and passes the result to the matching display
 * class.
 */
using System;

using Codice.Client.BaseCommands;
using Codice.Client.BaseCommands.Acl;
using Codice.Client.Common;
using Codice.Client.Commands;
using Codice.CM.Common;

namespace Codice.Client.Cm.Commands
{
    class ShowAclCmd : BaseConsoleCmd
    {
        protected override string DoGetDescription()
        {
            return CmHelpLocalization.GetString("CMD_DESCRIPTION_SHOWACL");
        }

        protected override string DoGetUsage()
        {
            return CmHelpLocalization.GetString("CMD_USAGE_SHOWACL");
        }

        protected override string DoGetHelp()
        {
            return CmHelpLocalization.GetString("CMD_HELP_SHOWACL");
        }

        public override int Execute(CommandLineArguments cla)
        {
            ICmdNotifier notifier = this;

            string[] Options = new string[] { "--extended", "--branches",
                "--xml", "--encoding"
            };

            string error;
            if (!CheckCommandOptions.Check(cla, Options, out error))
            {
                notifier.NotifyError(error);
                return ExitCode.CommandFailed;
            }

            WorkspaceInfo info = GetCurrentWorkspace(false);
            RepositoryInfo currentRep = GetCurrentRepository();

            // When no XML output is requested, the display classes fall back to the console
            // printer.
            XmlOutputConfig xmlOutputConfig = GetXmlOutputConfig(cla);

            int retVal = ExitCode.Success;

            string arg;
            while ((arg = cla.ReadArgument()) != null)
            {
                // A result of 1 marks the whole run as failed, but the remaining arguments are
                // still shown.
                if (ShowAcl(currentRep, info, arg,
                    cla["--extended"] != null, cla["--branches"],
                    xmlOutputConfig, UnityOrgResolver) == 1)
                    retVal = ExitCode.CommandFailed;
            }

            if (cla.ArgumentReadCount() < 1)
            {
                notifier.NotifyError(GetUsage(cla));
            }

            return retVal;
        }

        int ShowAcl(
            RepositoryInfo currentRep,
            WorkspaceInfo currentWk,
            string s,
            bool bShowExtended,
            string securedPathBranches,
            XmlOutputConfig xmlOutputConfig,
            IUnityOrgResolver unityOrgResolver)
        {
            ExtendedObjSpec extendedObjSpec =
                AclSpecHelper.GetExtendedObjectSpec(
                    currentRep, s, unityOrgResolver);

            string server = extendedObjSpec.Server;
            ObjectSpec objectSpec = extendedObjSpec.ObjSpec;

            // --branches applies only to secured-path specs: the comma-separated names, such as
            // "main,dev", are translated to ids and stored on the spec before the object is
            // resolved.
            if (objectSpec is SecuredPathSpec && securedPathBranches != null)
            {
                string[] branchNames = securedPathBranches.Split(
                    new char[] { Convert.ToChar(",") });

                long[] branchIds =
                    AclSpecHelper.TranslateBranchNamesToIds(currentRep,
                        (objectSpec as SecuredPathSpec).repSpec, branchNames, unityOrgResolver);

                (objectSpec as SecuredPathSpec).branches = branchIds;
            }

            // A spec that yields no server fails this argument without any message.
            if (string.IsNullOrEmpty(server))
                return ExitCode.CommandFailed;

            ObjectInfo objectInfo = AclSpecHelper.GetObjectInfo(
                currentRep, objectSpec);

            // An unresolved spec throws, so it aborts the loop in Execute instead of just marking
            // the run failed.
            if (objectInfo == null)
                throw new CmClientException("INCORRECTSPEC", s);

            AclInfo aclInfo;
            AclEntry[] entries;
            bool isCreatorInherited;
            CmConnection.Get().GetSecurityHandler(server).CalculateAcl(
                objectInfo, out aclInfo, out entries, out isCreatorInherited);

            if (bShowExtended)
            {
                // Only the calculated AclInfo is used for display; the extended view walks its
                // Inheritance chain itself.
                ExtendedAclDisplayInfo extendedDisplayInfo =
                    new ExtendedAclDisplayInfo(GetConsolePrinter(), xmlOutputConfig);
                extendedDisplayInfo.CalcExtendedAclInfo(
                    aclInfo, server, currentWk, unityOrgResolver);
                extendedDisplayInfo.NotifyExtendedAcl();
                return ExitCode.Success;
            }

            ShortAclDisplayInfo displayInfo =
                new ShortAclDisplayInfo(GetConsolePrinter(), xmlOutputConfig);
            // The root rows get isInherited set to !isCreatorInherited: when the creator is
            // inherited their source column shows "--", and otherwise it shows the creator
            // object's spec.
            displayInfo.CalcAclInfo(aclInfo, server, currentWk, !isCreatorInherited,
                unityOrgResolver);
            displayInfo.NotifyAcl();

            return ExitCode.Success;
        }
    }
}
