/*
 * Prints information about workspace items. After checking the options, the command settles the
 * field list from --fields, or uses a fixed default list. It refuses --format together with --xml.
 * Every remaining argument is read as a path, and the paths are resolved to one workspace.
 * FileInfoPrinter derives the flags from the format and fields, and those flags decide what
 * FileInfoCmdImpl gathers. The result is printed in one of three ways: with the custom format, as
 * XML, or as the plain field listing.
 */
using System.Collections.Generic;

using Codice.CM.Common;
using Codice.Client.BaseCommands.Fileinfo;
using Codice.Client.Cm.Commands.Fileinfo;
using Codice.Client.Common;
using Codice.Client.Commands;

namespace Codice.Client.Cm.Commands
{
    internal class FileInfoCmd : BaseConsoleCmd
    {
        protected override string DoGetDescription()
        {
            return CmHelpLocalization.GetString("CMD_DESCRIPTION_FILEINFO");
        }

        protected override string DoGetUsage()
        {
            return CmHelpLocalization.GetString("CMD_USAGE_FILEINFO");
        }

        protected override string DoGetHelp()
        {
            return CmHelpLocalization.GetString("CMD_HELP_FILEINFO");
        }

        public override int Execute(CommandLineArguments cla)
        {
            ICmdNotifier notifier = this;

            if (!CheckCommandOptions.Check(
                    cla,
                    new string[] {
                        "--format",
                        "--fields",
                        "--xml",
                        "--encoding",
                        "--symlink" },
                    out string errorMessage))
            {
                notifier.NotifyError(errorMessage);
                return 1;
            }

            // A null config is treated as "no XML output" in the checks below.
            XmlOutputConfig xmlOutputConfig = GetXmlOutputConfig(cla);

            string format = cla["--format"];

            List<string> fieldsFilter = GetFieldsFilter(cla["--fields"]);
            // An absent or empty --fields value gives the default fields. A value of only spaces,
            // such as " ", yields one empty entry after trimming, so the default list is not used
            // in that case.
            if (fieldsFilter == null || fieldsFilter.Count == 0)
            {
                fieldsFilter = GetDefaultFields();
            }

            // The incompatibility is raised as an exception rather than returned as exit code 1,
            // and it is checked only after the fields have been parsed.
            if (xmlOutputConfig != null && format != null)
                throw new CmException("FORMAT_AND_XML_MODIFIERS_INCOMPATIBLE");

            List<string> paths = ReadPaths(cla);

            // No path arguments at all is a usage error with exit code 1.
            if (paths.Count == 0)
            {
                notifier.NotifyError(DoGetUsage());
                return 1;
            }

            // All paths are handed over together, so they are resolved to a single WorkspaceInfo
            // used for the whole command.
            WorkspaceInfo wkInfo = SingleWorkspaceChecker.Check(paths, "fileinfo");

            // The flags are computed from both the format and the field list, so they reflect
            // whichever output mode will run.
            FileInfoFlags flags = FileInfoPrinter.GetFlagsFromOutputFormat(format, fieldsFilter);

            FileInfoCmdImpl fileInfoImpl = new FileInfoCmdImpl(wkInfo, flags, this);

            IList<Codice.Client.BaseCommands.Fileinfo.FileInfo> fileinfos =
                fileInfoImpl.GetFileInfos(paths);

            // Format output takes priority, then XML, then the plain listing. The earlier check
            // ensures that format and XML are never both set. The field list is not passed to the
            // format printer.
            if (format != null)
            {
                FileInfoPrinter.PrintFormat(fileinfos, this, format);
                return 0;
            }

            if (xmlOutputConfig != null)
            {
                FileInfoPrinter.PrintXml(fileinfos, xmlOutputConfig, fieldsFilter);
                return 0;
            }

            FileInfoPrinter.Print(fileinfos, this, fieldsFilter);
            return 0;
        }

        /// <summary>
        /// Consumes every remaining positional argument. With --symlink, each argument is resolved
        /// through GetSymLinkPath instead of GetPath.
        /// </summary>
        static List<string> ReadPaths(CommandLineArguments cla)
        {
            bool symLinkFlag = cla["--symlink"] != null;

            List<string> paths = new List<string>();
            string arg;

            while ((arg = cla.ReadArgument()) != null)
            {
                arg = symLinkFlag ? Platform.GetSymLinkPath(arg) : Platform.GetPath(arg);
                paths.Add(arg);
            }

            return paths;
        }

        /// <summary>
        /// Splits on commas and trims each entry: "Size, Hash" becomes ["Size", "Hash"]. Empty
        /// entries such as those from "Size,,Hash" are kept as empty strings.
        /// </summary>
        static List<string> GetFieldsFilter(string fields)
        {
            if (string.IsNullOrEmpty(fields))
                return null;

            List<string> retFilter = new List<string>(fields.Split(','));

            for (int i = 0; i < retFilter.Count; i++)
                retFilter[i] = retFilter[i].Trim();

            return retFilter;
        }

        /// <summary>
        /// Used whenever --fields is absent or yields an empty list; a new list is built on every
        /// call.
        /// </summary>
        static List<string> GetDefaultFields()
        {
            List<string> retList = new List<string>();

            retList.Add("ClientPath");
            retList.Add("RelativePath");
            retList.Add("ServerPath");
            retList.Add("Size");
            retList.Add("Hash");
            retList.Add("Owner");
            retList.Add("RevisionChangeset");
            retList.Add("Status");
            retList.Add("Type");
            retList.Add("Changelist");
            retList.Add("IsUnderXlink");
            retList.Add("UnderXlinkTarget");
            retList.Add("UnderXlinkPath");
            retList.Add("UnderXlinkWritable");
            retList.Add("UnderXlinkRelative");
            retList.Add("IsXlink");
            retList.Add("XlinkTarget");
            retList.Add("XlinkName");
            retList.Add("XlinkWritable");
            retList.Add("XlinkRelative");
            retList.Add("RepSpec");

            return retList;
        }
    }
}
