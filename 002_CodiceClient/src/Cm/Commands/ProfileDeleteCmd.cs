/*
 * Deletes one saved connection profile, chosen by a 1-based index in the server-sorted list or by
 * name. The target comes from one source only: a positional argument, tried first as an integer
 * index and otherwise used as a name, or exactly one of --index and --name. Mixing sources or
 * giving none prints usage and returns 1. Name matching goes through IsProfileNamed, which ignores
 * case and accepts either the stored name or its display string.
 */
using System;

using Codice.CM.Common;
using Codice.Client.BaseCommands;
using Codice.Client.Commands;
using Codice.Client.Common;

namespace Codice.Client.Cm.Commands
{
    internal class ProfileDeleteCmd : BaseConsoleCmd
    {
        public override int Execute(CommandLineArguments cla)
        {
            ICmdNotifier notifier = this;

            if (!CheckCommandOptions.Check(cla, new string[] { "--index", "--name" }, out string checkOptionsError))
            {
                notifier.NotifyError(checkOptionsError);
                notifier.NotifyError(GetUsage(cla));
                return 1;
            }

            string index = cla.ReadArgument();
            string optionIndex = cla["--index"];
            string optionName = cla["--name"];

            //("profile_name") version
            if (index != null)
            {
                //Mixed with options
                if (optionIndex != null || optionName != null)
                {
                    notifier.NotifyError(GetUsage(cla));
                    return 1;
                }

                // A numeric positional is always taken as an index, so a profile whose name is all
                // digits can only be removed by name with --name.
                return int.TryParse(index, out int iIndex) ?
                    DeleteByIndex(notifier, iIndex) :
                    DeleteByName(notifier, index);
            }

            //XOR
            if ((optionIndex != null) == (optionName != null))
            {
                notifier.NotifyError(GetUsage(cla));
                return 1;
            }

            // Reaching this point means exactly one of the two options is set.
            if (optionIndex != null)
            {
                // A non-numeric --index is a usage error and does not fall back to a name lookup.
                if (!int.TryParse(optionIndex, out int profileIndex))
                {
                    notifier.NotifyError(GetUsage(cla));
                    return 1;
                }

                return DeleteByIndex(notifier, profileIndex);
            }

            return DeleteByName(notifier, optionName);
        }

        protected override string DoGetDescription()
        {
            return CmHelpLocalization.GetString("CMD_DESCRIPTION_PROFILE_DELETE");
        }

        protected override string DoGetHelp()
        {
            return CmHelpLocalization.GetString("CMD_HELP_PROFILE_DELETE");
        }

        protected override string DoGetUsage()
        {
            return CmHelpLocalization.GetString("CMD_USAGE_PROFILE_DELETE");
        }

        /// <summary>
        /// Lets users type either the stored name or the text ResolveServer.ToDisplayString
        /// produces for it, which is the form the list command prints.
        /// </summary>
        internal static bool IsProfileNamed(ServerProfile profile, string name)
        {
            return profile.Name.Equals(name, StringComparison.OrdinalIgnoreCase) ||
                ResolveServer.ToDisplayString(profile.Name).Equals(name, StringComparison.OrdinalIgnoreCase);
        }

        int DeleteByIndex(ICmdNotifier notifier, int index)
        {
            ProfileManager profileManager = CmConnection.Get().GetProfileManager();

            var orderedProfiles = profileManager.GetPersistentProfilesSortedByServer();

            // Indexes follow the same sorted list the list command numbers from 1: with 3
            // profiles, 1 to 3 are valid, while 0 or 4 report not found.
            if (index < 1 || index > orderedProfiles.Count)
            {
                notifier.NotifyMessage(
                    BaseCommandsLocalization.GetString(
                        BaseCommandsLocalization.Name.ProfileIndexNotFound, index));
                return 1;
            }

            ServerProfile profileToDelete = orderedProfiles[index - 1];
            profileManager.TryDeleteProfile(profileToDelete);

            notifier.NotifyMessage(
                BaseCommandsLocalization.GetString(
                    BaseCommandsLocalization.Name.RemovingProfile,
                    ResolveServer.ToDisplayString(profileToDelete.Name)));

            return 0;
        }

        static int DeleteByName(ICmdNotifier notifier, string name)
        {
            ProfileManager profileManager = CmConnection.Get().GetProfileManager();

            // List.Find returns the first match or null, so at most one profile is removed even if
            // several match the name.
            ServerProfile profile = profileManager.GetPersistentProfiles().Find(
                p => IsProfileNamed(p, name));

            // Not-found cases return 1 but are reported through NotifyMessage, not NotifyError.
            if (profile == null)
            {
                notifier.NotifyMessage(
                    BaseCommandsLocalization.GetString(
                        BaseCommandsLocalization.Name.ProfileNameNotFound, name));

                return 1;
            }

            profileManager.TryDeleteProfile(profile);

            notifier.NotifyMessage(
                BaseCommandsLocalization.GetString(
                    BaseCommandsLocalization.Name.RemovingProfileName, name));

            return 0;
        }
    }
}
