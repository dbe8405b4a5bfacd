/*
 * Changes access control lists from the command line in one of two modes. With -inherit, every
 * positional object spec is made to inherit permissions from the object named by that option.
 * Otherwise, each spec gets the permissions described by the other options. In that mode
 * secured-path specs go to SecuredPathCmd and all other specs go to
 * AclCmdImpl.SetPermissionsToObject. Both modes consume positional arguments until ReadArgument
 * returns null, and both resolve specs against the current repository.
 */
using System;

using Codice.Client.BaseCommands;
using Codice.Client.BaseCommands.Acl;
using Codice.Client.Cm.Commands.Acl;
using Codice.Client.Common;
using Codice.Client.Commands;
using Codice.CM.Common;

namespace Codice.Client.Cm.Commands
{
    class AclCmd : BaseConsoleCmd
    {
        protected override string DoGetDescription()
        {
            return CmHelpLocalization.GetString("CMD_DESCRIPTION_ACL");
        }

        protected override string DoGetUsage()
        {
            return CmHelpLocalization.GetString("CMD_USAGE_ACL");
        }

        protected override string DoGetHelp()
        {
            return CmHelpLocalization.GetString("CMD_HELP_ACL");
        }

        public override int Execute(CommandLineArguments cla)
        {
            ICmdNotifier notifier = this;

            // These are the only option names accepted; any other option makes Check fail, and the
            // command returns CommandFailed before touching any ACL.
            string[] Options =
                new string[]{
                    "-user", "--user", "-group", "--group", "-allowed",
                    "-denied", "-cut", "-cutncpy", "-inherit", "--branches",
                    "--delete", "-overrideallowed", "-overridedenied"};

            string error;
            if (!CheckCommandOptions.Check(cla, Options, out error))
            {
                notifier.NotifyError(error);
                return ExitCode.CommandFailed;
            }

            // Whether -inherit is present picks the mode; its value is the spec of the object to
            // inherit from, not an object to change.
            string inheritanceObj = cla["-inherit"];

            return inheritanceObj != null ? InheritFromObjSpec(
                notifier, cla, inheritanceObj, UnityOrgResolver) :
                ChangePermission(notifier, cla, UnityOrgResolver);
        }

        /// <summary>
        /// The source object is resolved once, and each remaining argument is then made to inherit
        /// from it on the server taken from the source spec. When no target arguments follow, the
        /// loop does nothing and success is still reported.
        /// </summary>
        static int InheritFromObjSpec(
            ICmdNotifier notifier,
            CommandLineArguments cla,
            string inheritanceObj,
            IUnityOrgResolver unityOrgResolver)
        {
            RepositoryInfo repInfo = GetCurrentRepository();
            ExtendedObjSpec inheritFromObjSpec =
                AclSpecHelper.GetExtendedObjectSpec(
                    repInfo, inheritanceObj, unityOrgResolver);

            ObjectInfo inheritFromObjInfo = AclSpecHelper.GetObjectInfo(
                repInfo,
                inheritFromObjSpec.ObjSpec);

            AclCmdImpl aclCmdImpl = new AclCmdImpl(notifier);

            string arg;
            while ((arg = cla.ReadArgument()) != null)
            {
                ObjectInfo inheritObjInfo = AclSpecHelper.GetObjectInfo(
                    repInfo, arg, unityOrgResolver);

                aclCmdImpl.InheritFrom(
                    inheritFromObjSpec.Server,
                    inheritObjInfo,
                    inheritFromObjInfo);
            }

            notifier.NotifyMessage(BaseCommandsLocalization.GetString(
                BaseCommandsLocalization.Name.IdOperationSucceeded));

            return ExitCode.Success;
        }

        /// <summary>
        /// Applies the permission options to every object spec argument in turn, and fails with
        /// usage only when the loop consumed no argument at all.
        /// </summary>
        int ChangePermission(
            ICmdNotifier notifier,
            CommandLineArguments cla,
            IUnityOrgResolver unityOrgResolver)
        {
            // Records how many arguments were read before this method, so the check after the loop
            // counts only the specs read here; for example, n = 0 and one spec read gives a count
            // of 1, which passes.
            int n = cla.ArgumentReadCount();
            RepositoryInfo defaultRepInfo = GetCurrentRepository();

            string arg;
            while ((arg = cla.ReadArgument()) != null)
            {
                // The call context is reset to the default user before each object is resolved and
                // changed.
                CmConnection.Get().InitCallContextWithDefaultUser();

                ExtendedObjSpec objSpec =
                    AclSpecHelper.GetExtendedObjectSpec(
                        defaultRepInfo, arg, unityOrgResolver);

                // Secured paths need the raw argument text and the server from the spec, so they
                // take a separate command object, and continue keeps them away from the plain ACL
                // path.
                if (objSpec.ObjSpec is SecuredPathSpec)
                {
                    ExecuteSecuredPathCommand(
                        notifier,
                        cla,
                        defaultRepInfo,
                        arg,
                        objSpec.ObjSpec as SecuredPathSpec,
                        objSpec.Server,
                        unityOrgResolver);
                    continue;
                }

                ExecuteAclCommand(notifier, cla, defaultRepInfo, objSpec);
            }

            // This check runs after the loop, so it only catches the case where no object spec was
            // given at all.
            if (cla.ArgumentReadCount() < n + 1)
            {
                notifier.NotifyError(GetUsage(cla));
                return ExitCode.CommandFailed;
            }

            notifier.NotifyMessage(BaseCommandsLocalization.GetString(
                BaseCommandsLocalization.Name.IdOperationSucceeded));

            return ExitCode.Success;
        }

        static void ExecuteSecuredPathCommand(
            ICmdNotifier notifier,
            CommandLineArguments cla,
            RepositoryInfo defaultRepInfo,
            string rawSecuredPathSpec,
            SecuredPathSpec spec,
            string server,
            IUnityOrgResolver unityOrgResolver)
        {
            // A malformed --branches value throws before any parameters are built, so nothing is
            // changed for this secured path.
            CheckCorrectBranchesArg(cla["--branches"]);

            AclParams aclParams = new AclParams(notifier, cla);

            SecuredPathCmd command = new SecuredPathCmd(
                notifier,
                defaultRepInfo,
                rawSecuredPathSpec,
                spec,
                server,
                aclParams,
                unityOrgResolver);
            command.Execute();
        }

        /// <summary>
        /// Rejects only a trailing comma: "main,dev" passes, "main," throws, and a null or empty
        /// value is allowed.
        /// </summary>
        static void CheckCorrectBranchesArg(string branchesArg)
        {
            if (string.IsNullOrEmpty(branchesArg))
                return;

            if (branchesArg.EndsWith(","))
                throw new CmClientException(
                    "ERROR_ACL_WRONG_BRANCHES_ARG");
        }

        static void ExecuteAclCommand(
            ICmdNotifier notifier,
            CommandLineArguments cla,
            RepositoryInfo defaultRepInfo,
            ExtendedObjSpec objSpec)
        {
            // The parameters are rebuilt from the same command line for each object, and the
            // change is sent to the server named in that object's spec.
            AclParams aclParams = new AclParams(notifier, cla);

            AclCmdImpl aclCmdImpl = new AclCmdImpl(notifier);
            ObjectInfo objInfo =
                AclSpecHelper.GetObjectInfo(defaultRepInfo, objSpec.ObjSpec);
            aclCmdImpl.SetPermissionsToObject(
                objInfo, objSpec.Server, aclParams);
        }
    }
}
