/*
 * Sets the owner of one or more repository objects to a user or a group. Execute reads the user or
 * group option and resolves each remaining argument to an object spec against the current
 * repository. It then calls SetOwnerToObject for each object. Processing stops with exit code 1 at
 * the first object that fails, so objects handled before it keep their new owner.
 */
using Codice.CM.Common;
using Codice.Client.BaseCommands;
using Codice.Client.Commands;
using Codice.Client.Common;

namespace Codice.Client.Cm.Commands
{
    internal class SetOwnerCmd : BaseConsoleCmd
    {
        protected override string DoGetDescription() { return CmHelpLocalization.GetString("CMD_DESCRIPTION_SETOWNER"); }
        protected override string DoGetUsage() { return CmHelpLocalization.GetString("CMD_USAGE_SETOWNER"); }
        protected override string DoGetHelp() { return CmHelpLocalization.GetString("CMD_HELP_SETOWNER"); }

        public override int Execute(CommandLineArguments cla)
        {
            ICmdNotifier notifier = this;

            string[] options = { "-user", "--user", "-group", "--group" };
            string strError;
            if (!CheckCommandOptions.Check(cla, options, out strError))
            {
                notifier.NotifyError(strError);
                return 1;
            }

            // Both the single-dash and double-dash spellings are accepted. A given user wins over
            // a group, and the group is used only when the user option is missing or empty.
            string userName = cla["-user"] ?? cla["--user"];
            string groupName = cla["-group"] ?? cla["--group"];
            if (userName == null && groupName == null)
            {
                notifier.NotifyError(GetUsage(cla));
                return 1;
            }

            bool bIsGroup = false;
            string seidName = userName;
            if (string.IsNullOrEmpty(seidName))
            {
                seidName = groupName;
                bIsGroup = true;
            }

            RepositoryInfo currRepInfo = GetCurrentRepository();

            string arg;
            while ((arg = cla.ReadArgument()) != null)
            {
                // A new generator is built for each argument. An argument that yields no spec is
                // passed to ExceptIncorrectSpec.
                SpecGenerator specGen = new SpecGenerator(currRepInfo);
                ObjectSpec spec = specGen.GetObjectSpec(arg, UnityOrgResolver);
                if (spec == null)
                {
                    specGen.ExceptIncorrectSpec(arg);
                }

                if (!SetOwnerToObject(spec, seidName, bIsGroup, currRepInfo, notifier))
                    return 1;
            }
            return 0;
        }

        /// <summary>
        /// Returns false without a message of its own when the spec yields no server or the object
        /// can't be resolved. An unknown user or group name is reported with SeidNotFound. The SEID
        /// is looked up on the object's own server, and only then does SetOwnerCmdImpl apply it.
        /// </summary>
        static bool SetOwnerToObject(
            ObjectSpec spec,
            string seidName,
            bool bIsGroup,
            RepositoryInfo currRepInfo,
            ICmdNotifier notifier)
        {
            SpecGenerator specGen = new SpecGenerator();

            string server = specGen.GetServerFromSpec(spec);
            if (string.IsNullOrEmpty(server))
                return false;

            SpecResolver specResolver = new SpecResolver(currRepInfo);
            ObjectInfo objInfo = specResolver.GetObjectInfoFromSpec(spec);
            if (objInfo == null)
                return false;

            SEID seid = UserInfo.Get().GetSeidFromNameOnServer(server, seidName, bIsGroup);
            if (seid == null)
            {
                notifier.NotifyError(BaseCommandsLocalization.GetString(BaseCommandsLocalization.Name.SeidNotFound, seidName));
                return false;
            }

            SetOwnerCmdImpl cmd = new SetOwnerCmdImpl(notifier);
            cmd.SetOwner(server, objInfo, seid);
            return true;
        }
    }
}
