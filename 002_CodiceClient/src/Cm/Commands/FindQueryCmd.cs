/*
 * Runs a find query. The command word and all arguments are joined into one query string and
 * passed to FindQueryCmdImpl. The results are then printed per repository through a
 * QueryFormatter, or an XmlQueryFormatter when --xml or -x is given. Output goes to the notifier,
 * or is buffered and written to a file at the end. The formatter must get PrintPreffix, then
 * PrintQueryResult for each repository, then PrintSuffixAndDump. Query time and formatting time
 * are logged separately.
 */
using Codice.Client.BaseCommands;
using Codice.Client.Commands;
using Codice.Client.Common;
using Codice.CM.Common;
using Codice.LogWrapper;

using System;
using System.Text;

namespace Codice.Client.Cm.Commands
{
    internal class FindQueryCmd : BaseConsoleCmd
    {
        protected override string DoGetDescription()
        {
            return CmHelpLocalization.GetString("CMD_DESCRIPTION_FIND");
        }

        protected override string DoGetUsage()
        {
            return CmHelpLocalization.GetString("CMD_USAGE_FIND");
        }

        protected override string DoGetHelp()
        {
            return CmHelpLocalization.GetString("CMD_HELP_FIND");
        }

        public override int Execute(CommandLineArguments cla)
        {
            ICmdNotifier notifier = this;

            cla.DontExpandWildcards();
            // The workspace is looked up before the options are validated.
            WorkspaceInfo wkInfo = GetCurrentWorkspace(false);

            string[] optionsList = {
                "--format",
                "--dateformat",
                "--nototal",
                "--xml",
                "-x",
                "--file",
                "--encoding"
            };

            string error;
            if (!CheckCommandOptions.Check(cla, optionsList, out error))
            {
                notifier.NotifyError(error);
                return ExitCode.CommandFailed;
            }

            string format = cla["--format"];
            string dateformat = cla["--dateformat"];
            string xmlFile = cla["--file"];
            // XML output is chosen by either --xml or -x. When --file is empty, the value given
            // with --xml becomes the output file, and failing that the value given with -x.
            bool isXml = cla["--xml"] != null || cla["-x"] != null;

            if (string.IsNullOrEmpty(xmlFile) && isXml)
                xmlFile = !string.IsNullOrEmpty(cla["--xml"]) ? cla["--xml"] : cla["-x"];

            // This is true only when --nototal is absent and the output is not XML. The total line
            // at the end is printed only in that case and when there is no output file.
            bool noQueryTotal = cla["--nototal"] == null && !isXml;
            string encoding = cla["--encoding"];

            Encoding encodingToUse = null;

            // XML written to a file defaults to UTF-8. A given --encoding overrides this in every
            // mode.
            if (xmlFile != null && isXml)
                encodingToUse = Encoding.UTF8;

            if (encoding != null)
                encodingToUse = XmlOutputSerializer.GetEncoding(encoding);

            // A custom --format cannot be combined with XML output.
            if (isXml && format != null)
                throw new CmException("FORMAT_AND_XML_MODIFIERS_INCOMPATIBLE");
            
            // The query text is cla.Command followed by each remaining argument, each preceded by
            // one space.
            StringBuilder sbQuery = new StringBuilder(cla.Command);

            string arg;
            while ((arg = cla.ReadArgument()) != null)
                sbQuery.AppendFormat(" {0}", arg);

            // A command with no arguments after it gets the usage text and fails before any query
            // runs.
            if (cla.ArgumentReadCount() == 0)
            {
                notifier.NotifyError(GetUsage(cla));
                return ExitCode.CommandFailed;
            }

            int iInitTicks = Environment.TickCount;

            string objectName = null;

            // objectName is returned by the query and passed on to the formatter, which uses it to
            // pick the default format for reviews.
            QueryResult queryResult = FindQueryCmdImpl.FindQuery(
                wkInfo,
                sbQuery.ToString(),
                dateformat,
                UnityOrgResolver,
                out objectName);

            mLogQuery.InfoFormat(
                "Query executed in {0}ms",
                Environment.TickCount - iInitTicks);

            int objectCount = 0;

            // The configured default is applied only after the query, so the query itself receives
            // only a user-given --dateformat, or null.
            if (dateformat == null)
                dateformat = GetDefaultOutputDateFormat();

            // The XML formatter gets a null format, so it always uses its default field layout.
            QueryFormatter formatter = isXml ?
                new XmlQueryFormatter(
                    notifier,
                    queryResult.ObjectType,
                    objectName,
                    null,
                    dateformat,
                    xmlFile,
                    encodingToUse) :
                new QueryFormatter(
                    notifier,
                    queryResult.ObjectType,
                    objectName,
                    format,
                    dateformat,
                    xmlFile,
                    encodingToUse);

            formatter.PrintPreffix();

            iInitTicks = Environment.TickCount;

            // Result and RepInfos are indexed together, one entry per repository. objectCount adds
            // up all rows for the total line.
            for (int i = 0; i < queryResult.Result.Length; i++)
            {
                formatter.PrintQueryResult(
                    queryResult.RepInfos[i],
                    wkInfo,
                    queryResult.Result[i]);
                objectCount += queryResult.Result[i].Count;
            }

            mLogQuery.InfoFormat(
                "Formatted query in {0}ms",
                    Environment.TickCount - iInitTicks);

            formatter.PrintSuffixAndDump();

            if (!noQueryTotal || xmlFile != null)
                return ExitCode.Success;

            notifier.NotifyMessage(string.Empty);
            notifier.NotifyMessage(

                string.Format("{0}: {1}",
                    BaseCommandsLocalization.GetString(
                        BaseCommandsLocalization.Name.TotalQueryResults),
                    objectCount));
            return ExitCode.Success;
        }

        /// <summary>
        /// Uses FindOutputDateFormat when set, then OutputDateFormat, and returns null when both
        /// are null or empty.
        /// </summary>
        static string GetDefaultOutputDateFormat()
        {
            string outputDateFormat = ClientConfig.Get().GetClientConfigData().FindOutputDateFormat;
            
            if (!string.IsNullOrEmpty(outputDateFormat))
                return outputDateFormat;

            outputDateFormat = ClientConfig.Get().GetClientConfigData().OutputDateFormat;

            return !string.IsNullOrEmpty(outputDateFormat) ? outputDateFormat : null;
        }

        public FindQueryCmd()
        {
        }

        static readonly ILog mLogQuery = LogManager.GetLogger("FindQuery");
    }
}
