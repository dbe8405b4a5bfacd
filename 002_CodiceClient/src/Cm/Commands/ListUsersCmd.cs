/*
 * Lists the security members (users, groups, or the members of one group) known to a server and
 * prints one line per member. Execute validates the options, reads the required server argument,
 * and rejects flag combinations it cannot serve. It then picks the matching security-handler query
 * and builds a composite format string sized to the longest name. In verbose mode, GetUserData
 * adds each member's SEID data, falling back to the name when the lookup fails. GetTypeString adds
 * a localized user or group label when neither -u, -g nor --group narrows the listing.
 */
using System;

using Codice.CM.Common;
using Codice.Client.BaseCommands;
using Codice.Client.Commands;
using Codice.Client.Common;

namespace Codice.Client.Cm.Commands
{
    internal class ListUsersCmd : BaseConsoleCmd
    {
        protected override string DoGetDescription()
        {
            return CmHelpLocalization.GetString("CMD_DESCRIPTION_LISTUSERS");
        }

        protected override string DoGetUsage()
        {
            return CmHelpLocalization.GetString("CMD_USAGE_LISTUSERS");
        }

        protected override string DoGetHelp()
        {
            return CmHelpLocalization.GetString("CMD_HELP_LISTUSERS");
        }

        public override int Execute(CommandLineArguments cla)
        {
            ICmdNotifier notifier = this;

            string[] validOptions = new string[] { "--onlyusers", "-u",
              "--onlygroups", "-g", "--group", "--filter", "--verbose" };

            string error;
            if (!CheckCommandOptions.Check(cla, validOptions, out error))
            {
                notifier.NotifyError(error);
                return 1;
            }

            // The server is the first positional argument; the read count check right after makes
            // it mandatory, showing usage with exit code 1 when nothing was read.
            string server = ResolveServer.FromUserInput(
                cla.ReadArgument(), UnityOrgResolver);

            if (cla.ArgumentReadCount() < 1)
            {
                notifier.NotifyError(GetUsage(cla));
                return 1;
            }

            bool bOnlyUsers = cla["--onlyusers"] != null ||
                cla["-u"] != null;

            bool bOnlyGroups = cla["--onlygroups"] != null ||
                cla["-g"] != null;

            bool bOnlyGroupMembers = cla["--group"] != null;

            bool bVerbose = cla["--verbose"] != null;

            // Trace: -u alone gives xor true against --group false, so it passes. -u with -g gives
            // xor false, which equals --group false, so usage is shown. -u with --group gives true
            // equal to true, so it is also rejected.
            if ((bOnlyUsers || bOnlyGroups || bOnlyGroupMembers) &&
                (bOnlyUsers ^ bOnlyGroups) == bOnlyGroupMembers)
            {
                notifier.NotifyError(GetUsage(cla));
                return 1;
            }

            string filter = cla["--filter"];
            // --group lists one group's members by name, so a non-empty filter cannot be combined
            // with it.
            if (!String.IsNullOrEmpty(filter) && bOnlyGroupMembers)
            {
                notifier.NotifyError(GetUsage(cla));
                return 1;
            }

            // An absent filter becomes empty so the security-handler queries always receive a
            // string.
            if (filter == null)
                filter = String.Empty;

            SecurityMember[] members = null;

            if (bOnlyUsers)
            {
                members = CmConnection.Get().
                    GetSecurityHandler(server).GetUsers(filter);
            }
            else if (bOnlyGroups)
            {
                members = CmConnection.Get().
                    GetSecurityHandler(server).GetGroups(filter);
            }
            else if (bOnlyGroupMembers)
            {
                members = CmConnection.Get().
                    GetSecurityHandler(server).GetGroupMembers(
                        cla["--group"], true);
            }
            else
            {
                members = CmConnection.Get().
                    GetSecurityHandler(server).GetSecurityMembers(filter);
            }

            // No members is not an error: nothing is printed and the exit code is 0.
            if (members == null || members.Length == 0)
                return 0;

            string format;

            // A narrowed, non-verbose listing prints just the name, with no padding.
            if ((bOnlyGroups || bOnlyUsers ||
                bOnlyGroupMembers) && !bVerbose)
            {
                format = "{0}";
            }
            else
            {
                // Escaped braces survive the first String.Format so only the width is filled. With
                // a longest name of 8, an unfiltered verbose run yields "{0,-8} {1} {2}". With -u
                // and --verbose it yields "{0,-8} {2}", which skips the type argument.
                format = "{{0,-{0}}}";
                if (!bOnlyGroups && !bOnlyUsers && !bOnlyGroupMembers)
                {
                    format += " {{1}}";
                }
                if (bVerbose)
                {
                    format += " {{2}}";
                }

                int maxLength = 0;
                foreach (SecurityMember member in members)
                {
                    maxLength = Math.Max(maxLength, member.Name.Length);
                }

                format = String.Format(format, maxLength);
            }

            // All three arguments are always passed; placeholders missing from the format are
            // ignored.
            foreach (SecurityMember member in members)
            {
                notifier.NotifyMessage(
                    String.Format(
                        format,
                        member.Name,
                        GetTypeString(member),
                        bVerbose ? GetUserData(member) : String.Empty));
            }

            return 0;
        }

        static string GetUserData(SecurityMember member)
        {
            SEID seid = null;

            // Any exception from the SEID lookup is swallowed so one unresolvable member does not
            // abort the listing.
            try
            {
                seid = UserInfo.Get().GetSeidFromNameOnDefaultServer(
                    member.Name, member.IsGroup);
            }
            catch
            {
                // ignore the failure. Filtering by members we obiously needs to
                // query the server for the valid members
            }

            // Falls back to the plain member name when no SEID was found.
            return (seid == null) ? member.Name : seid.Data;
        }

        static string GetTypeString(SecurityMember member)
        {
            return BaseCommandsLocalization.GetString(
                (member.IsGroup) ?
                    BaseCommandsLocalization.Name.SECURITY_GROUP_TYPE :
                    BaseCommandsLocalization.Name.SECURITY_USER_TYPE);
        }
    }
}
