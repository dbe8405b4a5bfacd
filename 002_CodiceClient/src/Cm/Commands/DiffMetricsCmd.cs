/*
 * Reads two specs from the command line and hands them to DiffMetricsCmdImpl, which returns counts
 * of changed, added and deleted items; the counts are then printed through a format string. The
 * options are checked first. The output format comes from --format or from the localized success
 * message. The comparison method comes from --comparisonmethod, or from --ignore when that option
 * is absent. Any argument error prints a message and returns exit code 1.
 */
using Codice.CM.Client.Differences;
using Codice.CM.Common;
using Codice.Client.BaseCommands;
using Codice.Client.Common;
using Codice.Client.Commands;

namespace Codice.Client.Cm.Commands
{
    internal class DiffMetricsCmd : BaseConsoleCmd
    {
        protected override string DoGetDescription()
        {
            return CmHelpLocalization.GetString("CMD_DESCRIPTION_DIFFMETRICS");
        }

        protected override string DoGetUsage()
        {
            return CmHelpLocalization.GetString("CMD_USAGE_DIFFMETRICS");
        }

        protected override string DoGetHelp()
        {
            return CmHelpLocalization.GetString("CMD_HELP_DIFFMETRICS");
        }

        public override int Execute(CommandLineArguments cla)
        {
            ICmdNotifier notifier = this;

            // When the option check against this allowed list fails, the message it produced is
            // reported and the command stops with exit code 1.
            if (!CheckCommandOptions.Check(
                    cla,
                    new string[] {
                        "--format",
                        "--ignore",
                        "--comparisonmethod",
                        "--encoding" },
                    out string errorMessage))
            {
                notifier.NotifyError(errorMessage);
                return 1;
            }

            string outputFormat = cla["--format"];

            // The format prepared here is filled later with three arguments in a fixed order:
            // Changed as {0}, Added as {1} and Deleted as {2}.
            outputFormat = FormatString.GetInfoFormatString(outputFormat,
                                                            BaseCommandsLocalization.GetString(BaseCommandsLocalization.Name.MSG_SUCCESS_DIFFMETRICS),
                                                            new object[] { 1, 2, 3 });

            // Both specs are positional and mandatory; if either is missing, the usage text is
            // reported instead of a diff.
            string spec1 = cla.ReadArgument();

            if (spec1 == null)
            {
                notifier.NotifyError(GetUsage(cla));
                return 1;
            }

            string spec2 = cla.ReadArgument();

            if (spec2 == null)
            {
                notifier.NotifyError(GetUsage(cla));
                return 1;
            }

            DiffMetricsCmdImpl diffMetricsCmd = new DiffMetricsCmdImpl(this);

            // --comparisonmethod is read first, so when both options are given the value of
            // --ignore is not used.
            string ignore = cla["--comparisonmethod"];
            if (ignore == null)
                ignore = cla["--ignore"];


            ComparisonMethodTypes comparisonMethodTypes = default(ComparisonMethodTypes);
            // ignore invalid string, as we always use it with a default
            ComparisonMethod.TryGetTypeFromString(ignore, out comparisonMethodTypes);

            DiffMetricsData diffMetrics =
                diffMetricsCmd.ObtainDiffMetricsFromSpecs(
                    spec1,
                    spec2,
                    comparisonMethodTypes,
                    EncodingManager.GetEncodingFromType(cla["--encoding"]),
                    UnityOrgResolver);

            // A null result ends the command with exit code 1, and no counts are printed.
            if (diffMetrics == null)
                return 1;

            // Example: Changed=3, Added=1, Deleted=0 with the format "{0} changed, {1} added, {2}
            // deleted" prints "3 changed, 1 added, 2 deleted" with 0 in the last place, that is "3
            // changed, 1 added, 0 deleted".
            notifier.NotifyMessage(string.Format(outputFormat,
                                    diffMetrics.Changed,
                                    diffMetrics.Added,
                                    diffMetrics.Deleted));
            return 0;
        }
    }
}
