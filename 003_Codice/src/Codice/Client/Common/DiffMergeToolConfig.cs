/*
 * Builds the default external diff and merge tool command lines and stores them in client
 * configuration. Each default is the platform's GUI executable name followed by an argument
 * template whose @-prefixed placeholders, such as @basefile or @output, are left unexpanded here.
 * SetDefaultDiffAndMergeTools fills merge tools first, then diff tools. For each it hands
 * FillToolsConfig the text, semantic and binary defaults, plus, on Windows only, a callback that
 * sets all tools; elsewhere that callback is null.
 */
using System;

using Codice.CM.ConfigureHelper;
using Codice.Utils;

namespace Codice.Client.Common
{
    public static class DiffMergeToolConfig
    {
        public const string TXT_TOOL = "xmerge";

        public static void SetDefaultDiffAndMergeTools(ClientConfigData clientConfigData)
        {
            FillMergeToolsConfig(clientConfigData);
            FillDiffToolsConfig(clientConfigData);
        }

        public static MergeToolData GetDefaultBinMergeToolData()
        {
            return FillToolsConfig.GetBinaryMergeToolData(GetDefaultBinMergeTool());
        }

        static void FillMergeToolsConfig(ClientConfigData clientConfigData)
        {
            // The cast to Action<ClientConfigData> gives the conditional expression a delegate
            // type; without it, a method group and null have no common type and the expression
            // would not compile.
            FillToolsConfig.ForMergeTools(
                clientConfigData,
                PlatformIdentifier.IsWindows() ? (Action<ClientConfigData>)WinDiffMergeToolConfig.SetAllMergeTools : null,
                GetDefaultTxtMergeTool(),
                GetDefaultSemanticMergeTool(),
                GetDefaultBinMergeTool());
        }

        static void FillDiffToolsConfig(ClientConfigData clientConfigData)
        {
            FillToolsConfig.ForDiffTools(
                clientConfigData,
                PlatformIdentifier.IsWindows() ? (Action<ClientConfigData>)WinDiffMergeToolConfig.SetAllDiffTools : null,
                GetDefaultTxtDiffTool(),
                GetDefaultSemanticDiffTool(),
                GetDefaultBinDiffTool());
        }

        public static string GetDefaultTxtMergeTool()
        {
            return GetPlasticGuiExecutableName() + TXT_MERGE_ARGS;
        }

        public static string GetDefaultSemanticMergeTool()
        {
            return GetPlasticGuiExecutableName() + SEMANTIC_MERGE_ARGS;
        }

        public static string GetDefaultBinMergeTool()
        {
            return GetPlasticGuiExecutableName() + BIN_MERGE_ARGS;
        }

        public static string GetDefaultTxtDiffTool()
        {
            return GetPlasticGuiExecutableName() + TXT_DIFF_ARGS;
        }

        public static string GetDefaultSemanticDiffTool()
        {
            return GetPlasticGuiExecutableName() + SEMANTIC_DIFF_ARGS;
        }

        public static string GetDefaultBinDiffTool()
        {
            return GetPlasticGuiExecutableName() + BIN_DIFF_ARGS;
        }

        /// <summary>
        /// Mac is checked before Windows and gets an absolute executable path; Windows and every
        /// other platform get a bare executable name.
        /// </summary>
        public static string GetPlasticGuiExecutableName()
        {
            if (PlatformIdentifier.IsMac())
                return PLASTICGUI_TOOL_MAC;
            if (PlatformIdentifier.IsWindows())
                return PLASTICGUI_TOOL_WINDOWS;
            return PLASTICGUI_TOOL_LINUX;
        }

        const string PLASTICGUI_TOOL_WINDOWS = "plastic";
        const string PLASTICGUI_TOOL_MAC = "/usr/local/bin/plasticgui";
        const string PLASTICGUI_TOOL_LINUX = "plasticgui";

        const string SEMANTIC_TOOL = "semanticmerge";
        const string BIN_TOOL = "binmerge";

        /// <summary>
        /// Every template begins with a space and the tool subcommand, so concatenation with the
        /// executable name needs no separator. Merge templates pass the base, source and
        /// destination files with symbolic names and the result file via -r. This text one also
        /// passes file type, comparison method, encodings, merge type, progress and an extra-info
        /// file.
        /// </summary>
        public const string TXT_MERGE_ARGS =
            " xmerge -b=\"@basefile\" -bn=\"@basesymbolic\" " +
            "-s=\"@sourcefile\" -sn=\"@sourcesymbolic\" " +
            "-d=\"@destinationfile\" -a -r=\"@output\" -t=\"@filetype\" " +
            "-i=\"@comparationmethod\" -e=\"@fileencoding\" -m=\"@mergetype\" -re=\"@resultencoding\" " +
            "--progress=\"@progress\" --extrainfofile=\"@extrainfofile\"";

        public const string SEMANTIC_MERGE_ARGS =
            " semanticmerge -b=\"@basefile\" -bn=\"@basesymbolic\" " +
            "-s=\"@sourcefile\" -sn=\"@sourcesymbolic\" " +
            "-d=\"@destinationfile\" -dn=\"@destinationsymbolic\" -a -r=\"@output\" " +
            "-i=\"@comparationmethod\" -e=\"@fileencoding\" --progress=\"@progress\" " +
            "--extrainfofile=\"@extrainfofile\"";

        const string BIN_MERGE_ARGS =
            " binmerge -b=\"@basefile\" -bn=\"@basesymbolic\" " +
            "-s=\"@sourcefile\" -sn=\"@sourcesymbolic\" " +
            "-d=\"@destinationfile\" -a -r=\"@output\" -m=\"@mergetype\"";

        /// <summary>
        /// Diff templates carry only source and destination files with their symbolic names, with
        /// no base file and no -r result; the text diff adds type, comparison method and encoding.
        /// </summary>
        public const string TXT_DIFF_ARGS =
            " xmerge -s=\"@sourcefile\" -sn=\"@sourcesymbolic\" " +
            "-d=\"@destinationfile\" -dn=\"@destinationsymbolic\" -t=\"@filetype\" " +
            "-i=\"@comparationmethod\" -e=\"@fileencoding\"";

        public const string SEMANTIC_DIFF_ARGS =
            " semanticmerge -s=\"@sourcefile\" -sn=\"@sourcesymbolic\" " +
            "-d=\"@destinationfile\" -dn=\"@destinationsymbolic\"";

        /// <summary>
        /// The binary diff adds -a and type, comparison and encoding options that the binary merge
        /// template lacks, while that merge template carries -m for the merge type.
        /// </summary>
        const string BIN_DIFF_ARGS =
            " binmerge -s=\"@sourcefile\" -sn=\"@sourcesymbolic\" " +
            "-d=\"@destinationfile\" -dn=\"@destinationsymbolic\" -a " +
            "-t=\"@filetype\" -i=\"@comparationmethod\" -e=\"@fileencoding\"";
    }
}
