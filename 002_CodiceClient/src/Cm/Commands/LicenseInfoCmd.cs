/*
 * Prints license information for a server: a summary of the license, then a table of licensed
 * users. Execute reads the filter and sort options, fetches the license data and the active and
 * inactive user SEIDs, and hands them to PrintLicenseInformation, which prints a header,
 * PrintLicenseSummary and PrintLicenseUsage in that order. The usage table turns SEIDs into
 * PrintableSeid rows, keeps those allowed by the --active and --inactive flags, optionally sorts
 * them by --sort, and sizes its columns from the longest values.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using Codice.Client.BaseCommands;
using Codice.Client.Commands;
using Codice.Client.Common;
using Codice.CM.Common;
using Codice.LogWrapper;
using Codice.Utils;
using System.Text;
using Codice.CM.Interfaces;
using Codice.Client.BaseCommands.BranchExplorer;

namespace Codice.Client.Cm.Commands
{
    class LicenseInfoCmd : BaseConsoleCmd
    {
        protected override string DoGetDescription()
        {
            return CmHelpLocalization.GetString("CMD_DESCRIPTION_LICENSEINFO");
        }

        protected override string DoGetUsage()
        {
            return CmHelpLocalization.GetString("CMD_USAGE_LICENSEINFO");
        }

        protected override string DoGetHelp()
        {
            return CmHelpLocalization.GetString("CMD_HELP_LICENSEINFO");
        }

        public override int Execute(CommandLineArguments cla)
        {
            ICmdNotifier notifier = this;

            string strError;
            if (!CheckCommandOptions.Check(cla, new string[]
                {
                    "--server",
                    "--active",
                    "--inactive",
                    "--printseid",
                    "--sort"
                }, out strError))
            {
                notifier.NotifyError(strError);
                return 1;
            }

            string server = GetServerNameOrDefault(
                cla["--server"], UnityOrgResolver);

            bool showActiveSeids = cla["--active"] != null;
            bool showInactiveSeids = cla["--inactive"] != null;
            bool hasPrintSeidsFlag = cla["--printseid"] != null;

            // Neither flag lists all users; one or both list only the matching groups.
            SeidListingModifiers modifiers =
                GetSeidListingModifiers(showActiveSeids, showInactiveSeids);

            // Every exception from fetching or printing is only logged at debug level and the
            // command still returns 0; lines printed before the failure stay on the output.
            try
            {
                LicenseData licenseData = CmConnection.Get().GetInfoHandler(server).GetLicenseData();

                SEID[] activeUsers;
                SEID[] inactiveUsers;
                GetUsersFromServer(server, out activeUsers, out inactiveUsers);

                PrintLicenseInformation(notifier, server, licenseData,
                    modifiers, activeUsers, inactiveUsers,
                    cla["--sort"], hasPrintSeidsFlag);
            }
            catch (Exception ex)
            {
                mLog.Debug("Error trying to get license information; probably the server has not this feature yet. Nothing to do.");
                mLog.DebugFormat("Error message: {0}", ex.Message);
            }

            return 0;
        }

        private static void PrintLicenseInformation(
            ICmdNotifier notifier,
            string server,
            LicenseData license,
            SeidListingModifiers listingModifiers,
            SEID[] activeUsers,
            SEID[] inactiveUsers,
            string claSortFlag,
            bool bPrintSeid)
        {
            notifier.NotifyMessage(string.Format(BaseCommandsLocalization.GetString(BaseCommandsLocalization.Name.LicenseInformation), ResolveServer.ToDisplayString(server)));
            notifier.NotifyMessage(string.Empty);
            // The activated-user count in the summary is the number of active SEIDs returned by
            // the server.
            PrintLicenseSummary(notifier, license, activeUsers.Length);

            notifier.NotifyMessage(BaseCommandsLocalization.GetString(BaseCommandsLocalization.Name.LicenseUsage));
            notifier.NotifyMessage(string.Empty);

            PrintLicenseUsage(notifier,
                server, listingModifiers, activeUsers,
                inactiveUsers, claSortFlag, bPrintSeid);
        }

        static void PrintLicenseSummary(ICmdNotifier notifier, LicenseData license, int numActiveUsers)
        {
            notifier.NotifyMessage(BaseCommandsLocalization.GetString(BaseCommandsLocalization.Name.LicenseSummary));
            notifier.NotifyMessage(string.Empty);

            // When the license has the UnlimitedUsers feature, the licensed-user count prints as
            // unlimited and the available-users line is skipped.
            bool hasSingleSeatLicense = license.IsEnabled(Features.UnlimitedUsers);

            string indentedLineFormat = "    {0}";

            string clientName = string.Format(
                BaseCommandsLocalization.GetString(BaseCommandsLocalization.Name.LicensedTo), license.ClientName);
            notifier.NotifyMessage(string.Format(indentedLineFormat, clientName));

            // Only the eltUnlimited license type prints unlimited for the expiration; every other
            // type prints ExpirationDate.ToString().
            string expirationDate = license.LicenseType == EnumLicenseType.eltUnlimited ?
                BaseCommandsLocalization.GetString(BaseCommandsLocalization.Name.Unlimited) :
                license.ExpirationDate.ToString();
            expirationDate = string.Format(
                BaseCommandsLocalization.GetString(BaseCommandsLocalization.Name.ExpirationDate), expirationDate);
            notifier.NotifyMessage(string.Format(indentedLineFormat, expirationDate));

            string edition = string.Format(
                BaseCommandsLocalization.GetString(BaseCommandsLocalization.Name.LicenseEdition),
                LicenseEditionTypes.GetEditionString(license));
            notifier.NotifyMessage(string.Format(indentedLineFormat, edition));

            string userNumber = hasSingleSeatLicense ?
                BaseCommandsLocalization.GetString(BaseCommandsLocalization.Name.Unlimited) :
                license.UserNumber.ToString();
            userNumber = string.Format(
                BaseCommandsLocalization.GetString(BaseCommandsLocalization.Name.LicensedUsers), userNumber);
            notifier.NotifyMessage(string.Format(indentedLineFormat, userNumber));

            string currentUserNumber = string.Format(
                BaseCommandsLocalization.GetString(BaseCommandsLocalization.Name.ActivatedUsers), numActiveUsers);
            notifier.NotifyMessage(string.Format(indentedLineFormat, currentUserNumber));

            if (hasSingleSeatLicense)
            {
                notifier.NotifyMessage(string.Empty);
                return;
            }

            // Available users are licensed minus activated, e.g. 10 licensed and 7 active print 3.
            string availableUserNumber = string.Format(
                BaseCommandsLocalization.GetString(BaseCommandsLocalization.Name.AvailableUsers),
                license.UserNumber - numActiveUsers);
            notifier.NotifyMessage(string.Format(indentedLineFormat, availableUserNumber));
            notifier.NotifyMessage(string.Empty);
        }

        static void PrintLicenseUsage(
            ICmdNotifier notifier,
            string server,
            SeidListingModifiers listingModifiers,
            SEID[] activeUsers,
            SEID[] inactiveUsers,
            string claSortFlag,
            bool bPrintSeid)
        {
            // With no users at all, only the no-licensed-users message is printed, without a table
            // header.
            if (activeUsers.Length + inactiveUsers.Length == 0)
            {
                notifier.NotifyMessage(BaseCommandsLocalization.GetString(BaseCommandsLocalization.Name.CmdNoLicensedUsers));
                return;
            }

            List<PrintableSeid> printableSeids = new List<PrintableSeid>();

            if (IsModifierSet(listingModifiers, SeidListingModifiers.Active))
            {
                printableSeids.AddRange(
                    PrintableSeid.FromSeids(activeUsers, server, true));
            }

            if (IsModifierSet(listingModifiers, SeidListingModifiers.Inactive))
            {
                printableSeids.AddRange(
                    PrintableSeid.FromSeids(inactiveUsers, server, false));
            }

            // The filter can leave nothing, e.g. --active when every user is inactive; this return
            // also keeps Max below from running on an empty list, which would throw.
            if (printableSeids.Count == 0)
            {
                notifier.NotifyMessage(BaseCommandsLocalization.GetString(BaseCommandsLocalization.Name.CmdNoLicensedUsers));
                return;
            }

            SortPrintableSeids(printableSeids, claSortFlag);

            string seidStatusActive = BaseCommandsLocalization.GetString(BaseCommandsLocalization.Name.ActiveKey);
            string seidStatusInactive = BaseCommandsLocalization.GetString(BaseCommandsLocalization.Name.InactiveKey);

            // Column widths come from the longest user name and SEID text among the rows, and the
            // status width from the longer of the two localized status words.
            int longestUser = printableSeids.Max(s => s.User.Length);
            int longestSeid = printableSeids.Max(s => s.SeidData.Length);
            int longestSeidStatus = Math.Max(seidStatusActive.Length, seidStatusInactive.Length);

            const int columnSeparatorLength = 3;
            var columnSeparator = new string(' ', columnSeparatorLength);
            // The doubled braces survive the outer Format, giving e.g. "    {0,-5}   {1,-36}
            // {2,-8}" for widths 5, 36 and 8. Without --printseid the format is "    {0,-5}
            // {2,-8}"; the SEID argument is still passed and string.Format ignores it.
            var seidTableRowFormat = bPrintSeid ?
                string.Format(
                    "    {{0,-{1}}}{0}{{1,-{2}}}{0}{{2,-{3}}}",
                    columnSeparator, longestUser, longestSeid, longestSeidStatus) :
                string.Format(
                    "    {{0,-{1}}}{0}{{2,-{2}}}",
                    columnSeparator, longestUser, longestSeidStatus);

            notifier.NotifyMessage(string.Format(
                seidTableRowFormat,
                BaseCommandsLocalization.GetString(BaseCommandsLocalization.Name.UserKey),
                BaseCommandsLocalization.GetString(BaseCommandsLocalization.Name.SeidKey),
                BaseCommandsLocalization.GetString(BaseCommandsLocalization.Name.StatusKey)));

            // The dash line spans the printed columns, e.g. 5 + 3 + 8 = 16, plus 3 + 36 = 55 when
            // SEIDs are shown.
            int totalLineLength = longestUser + columnSeparatorLength + longestSeidStatus;
            if (bPrintSeid)
                totalLineLength += columnSeparatorLength + longestSeid;

            notifier.NotifyMessage(string.Format("    {0}", new string('-', totalLineLength)));

            foreach (PrintableSeid printableSeid in printableSeids)
            {
                notifier.NotifyMessage(string.Format(
                    seidTableRowFormat,
                    printableSeid.User,
                    printableSeid.SeidData,
                    printableSeid.IsActive ? seidStatusActive : seidStatusInactive
                ));
            }
        }

        static void GetUsersFromServer(
            string server, out SEID[] activeUsers, out SEID[] inactiveUsers)
        {
            // Both out parameters are assigned empty arrays first and then replaced by the server
            // results.
            activeUsers = new SEID[0];
            inactiveUsers = new SEID[0];

            ISecurityHandler securityHandler =
                CmConnection.Get().GetSecurityHandler(server);

            activeUsers = securityHandler.GetActiveUsers();
            inactiveUsers = securityHandler.GetInactiveUsers();
        }

        /// <summary>
        /// Without --sort, or with a value other than exactly "name", "status" or "seid", rows keep
        /// the order from the server, active group first when both are listed.
        /// </summary>
        static void SortPrintableSeids(List<PrintableSeid> printableSeids, string claSortFlag)
        {
            if (string.IsNullOrEmpty(claSortFlag))
                return;

            IComparer<PrintableSeid> comparer = null;

            switch (claSortFlag)
            {
                case "name":
                    comparer = new PrintableSeid.NameComparer();
                    break;
                case "status":
                    comparer = new PrintableSeid.StatusComparer();
                    break;
                case "seid":
                    comparer = new PrintableSeid.SeidDataComparer();
                    break;
            }

            if (comparer != null)
                printableSeids.Sort(comparer);
        }

        /// <summary>
        /// Both flags together give Active | Inactive, the same value as All.
        /// </summary>
        static SeidListingModifiers GetSeidListingModifiers(
            bool hasActiveFlag, bool hasInactiveFlag)
        {
            if (!hasActiveFlag && !hasInactiveFlag)
                return SeidListingModifiers.All;

            SeidListingModifiers flags = SeidListingModifiers.None;

            if (hasActiveFlag)
                flags |= SeidListingModifiers.Active;

            if (hasInactiveFlag)
                flags |= SeidListingModifiers.Inactive;

            return flags;
        }

        private static bool IsModifierSet(SeidListingModifiers flags, SeidListingModifiers modifier)
        {
            // True only when every bit of modifier is set in flags, e.g. All (0b110) with Active
            // (0b010) gives 0b010, which is equal.
            return (flags & modifier) == modifier;
        }

        /// <summary>
        /// Each listing group is its own bit so groups combine with | and are tested with
        /// IsModifierSet.
        /// </summary>
        enum SeidListingModifiers : byte
        {
            None = 0b000,
            Active = 0b010,
            Inactive = 0b100,
            All = Active | Inactive
        }

        /// <summary>
        /// One table row: the display name, whether the SEID came from the active list, and the raw
        /// SEID text.
        /// </summary>
        class PrintableSeid
        {
            internal readonly string User;
            internal readonly bool IsActive;
            internal readonly string SeidData;

            private PrintableSeid(string user, bool isActive, string seidData)
            {
                User = user;
                IsActive = isActive;
                SeidData = seidData;
            }

            internal static List<PrintableSeid> FromSeids(
                IEnumerable<SEID> seids, string server, bool areActive)
            {
                List<PrintableSeid> result = new List<PrintableSeid>();

                foreach (SEID seid in seids)
                {
                    result.Add(FromSeid(seid, server, areActive));
                }

                return result;
            }

            static PrintableSeid FromSeid(SEID seid, string server, bool isActive)
            {
                string name = UserInfo.Get().GetNameFromSeidOnServer(server, seid);
                // When the server gives no name for a SEID, the raw SEID text is shown as the user
                // name.
                return new PrintableSeid(string.IsNullOrEmpty(name) ? seid.Data : name,
                                         isActive, seid.Data);
            }

            internal class NameComparer : IComparer<PrintableSeid>
            {
                int IComparer<PrintableSeid>.Compare(PrintableSeid x, PrintableSeid y)
                {
                    return x.User.CompareTo(y.User);
                }
            }

            internal class StatusComparer : IComparer<PrintableSeid>
            {
                int IComparer<PrintableSeid>.Compare(PrintableSeid x, PrintableSeid y)
                {
                    // true compares above false, so negating puts active rows first: active vs
                    // inactive gives 1, then -1. List.Sort is not stable, so the order within each
                    // status group is not kept.
                    return -1 * (x.IsActive.CompareTo(y.IsActive));
                }
            }

            internal class SeidDataComparer : IComparer<PrintableSeid>
            {
                int IComparer<PrintableSeid>.Compare(PrintableSeid x, PrintableSeid y)
                {
                    return x.SeidData.CompareTo(y.SeidData);
                }
            }
        }

        static readonly ILog mLog = LogManager.GetLogger(
            "PlasticAPI");
    }
}
