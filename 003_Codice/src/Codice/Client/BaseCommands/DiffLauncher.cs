/*
 * Starts the diff tool for a prepared DiffInfo and cleans up its temp files afterwards. Directory
 * diffs become file diffs by writing each side's child names to a temp text file. Before
 * launching, a '$internal_tool' placeholder is replaced by the default text or binary tool. Then
 * either the spreadsheet comparer runs, or the configured tool gets both file paths and labels as
 * variables. Temp files are deleted only when a dialog was shown and the spreadsheet comparer was
 * not chosen.
 */
using System.IO;
using System.Text;

using Codice.Client.Common;
using Codice.Client.Commands;
using Codice.CM.Common;
using Codice.Utils;

namespace Codice.Client.BaseCommands
{
    public class DiffLauncher
    {
        public static void LaunchDirectoryDiff(
            DiffInfo info, IToolLauncher xDiffLauncher, bool bShowDialog)
        {
            // Setting the type to text makes an internal-tool placeholder resolve to the text
            // tool, since both sides become plain text listings.
            info.Type = EnumRevisionType.enTextFile;

            FillDirectoryInfo(info.Left);
            FillDirectoryInfo(info.Right);

            LaunchFileDiff(info, xDiffLauncher, bShowDialog);
        }

        public static void LaunchFileDiff(
            DiffInfo info, IToolLauncher xDiffLauncher, bool bShowDialog)
        {
            SetDefaultDiffToolIfInternalIsConfigured(info);

            RunDiffTool(info, xDiffLauncher, bShowDialog);

            // Temp files are kept when no dialog is requested, and also when the spreadsheet
            // comparer handled the diff.
            if (bShowDialog && !SpreadsheetCompare.ShouldUseDefaultXlsxTool(
                    ClientConfig.Get().GetClientConfigData().DiffTools, info.Type, info.Left.file))
            {
                DeleteTmpFileIfExists(info.Left);
                DeleteTmpFileIfExists(info.Right);
            }
        }

        static void FillDirectoryInfo(DiffMember diffMember)
        {
            // Relies on the children filled in while the DiffInfo was built. The temp text file
            // holds one child name per line.
            diffMember.file = BaseServices.GetTmpFilePathWithExtension(".txt");

            File.WriteAllText(diffMember.file,
                GenerateDirectoryContent(diffMember.children));
        }

        static string GenerateDirectoryContent(ChildItem[] children)
        {
            StringBuilder builder = new StringBuilder();

            foreach (var child in children)
            {
                builder.AppendLine(child.Name);
            }

            return builder.ToString();
        }

        static void SetDefaultDiffToolIfInternalIsConfigured(DiffInfo info)
        {
            // Any tool other than the internal placeholder is used exactly as configured.
            if (info.Tool != "$internal_tool")
                return;

            if (info.Type == EnumRevisionType.enTextFile)
            {
                info.Tool = DiffMergeToolConfig.GetDefaultTxtDiffTool();
                return;
            }

            info.Tool = DiffMergeToolConfig.GetDefaultBinDiffTool();
        }

        static void RunDiffTool(
            DiffInfo info, IToolLauncher xDiffLauncher, bool bShowDialog)
        {
            ToolData[] tools = ClientConfig.Get().GetClientConfigData().DiffTools;

            // Spreadsheet detection uses the configured tools, the type and the left file path.
            if (SpreadsheetCompare.ShouldUseDefaultXlsxTool(
                    tools, info.Type, info.Left.file))
            {
                RunExcelDiffTool(info);
                return;
            }

            RunFileDiffTool(info, xDiffLauncher, bShowDialog);
        }

        static void RunExcelDiffTool(DiffInfo info)
        {
            string spreadsheetFormat = string.Empty;
            string spreadSheetCompareTool = string.Empty;
            try
            {
                // The command builder reports the detected format through the ref argument. Any
                // failure, whether building or running the command, surfaces as
                // SPREADSHEETCOMPARE_FAILED along with the command built so far.
                spreadSheetCompareTool = GetSpreadsheetCompare.Command(
                    info.Left.file,
                    info.Right.file,
                    ref spreadsheetFormat);

                ExternalToolExec.ExecuteTool(
                    spreadSheetCompareTool, null, null, false, false, null);
            }
            catch (System.Exception)
            {
                throw new CmClientException(
                    "SPREADSHEETCOMPARE_FAILED", spreadSheetCompareTool);
            }
        }

        static void RunFileDiffTool(
            DiffInfo info, IToolLauncher xDiffLauncher, bool showDialog)
        {
            MergeVariables vars = new MergeVariables();
            vars.AddPair(MergeVariables.SOURCE, info.Left.file);
            vars.AddPair(MergeVariables.DESTINATION, info.Right.file);
            vars.AddPair(MergeVariables.SOURCESYMBOLIC, info.Left.symbolicName);
            vars.AddPair(MergeVariables.DESTINATIONSYMBOLIC, info.Right.symbolicName);
            // FILETYPE is always passed as "text", whatever info.Type is.
            vars.AddPair(MergeVariables.FILETYPE, "text");
            vars.AddPair(MergeVariables.COMPARATIONMETHOD, info.ComparisonMethod);
            vars.AddPair(MergeVariables.DEFAULTENCODING, info.TextEncoding);

            try
            {
                ExternalToolExec.ExecuteTool(
                    info.Tool, null, vars, showDialog, false, xDiffLauncher);
            }
            catch (System.Exception)
            {
                // Any failure to run the tool is reported as a wrongly defined diff tool, naming
                // the tool string.
                throw new CmClientException(
                        "DIFFTOOLS_UNCORRECT_DEFINED",
                        info.Tool);
            }
        }

        static void DeleteTmpFileIfExists(DiffMember diffMember)
        {
            // A downloaded server revision (neither private nor local) is deleted. The empty
            // placeholder is local, so it needs the second check; a local workspace file is never
            // deleted here.
            if (!diffMember.IsPrivate() && !diffMember.IsLocal())
                BaseServices.DeleteTmpFile(diffMember.file);

            if (diffMember.IsEmptyRevision)
                BaseServices.DeleteTmpFile(diffMember.file);
        }
    }
}
