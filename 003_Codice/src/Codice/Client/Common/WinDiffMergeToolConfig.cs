/*
 * Adds default diff and merge tool command lines to a ClientConfigData through FillToolsConfig,
 * keyed by file extension. The Word, Excel, PowerPoint and OpenOffice diff tools and the Word
 * merge tool each point at a file in a "diffscripts" folder beside the executing assembly, and
 * each is added only when that file exists. The Unity YAML and .meta merge tools are added with no
 * file check. Every diff script runs through wscript.exe, with the script engine picked from the
 * LanguageScript value. Tokens such as @sourcefile and @output are kept in the command text
 * exactly as written.
 */
using System.IO;
using System.Reflection;

using Codice.CM.Common;
using Codice.Utils;

namespace Codice.Client.Common
{
    internal static class WinDiffMergeToolConfig
    {
        /// <summary>
        /// Chooses the value passed to wscript's //E: switch; GetScriptLanguageCode turns it into
        /// that text.
        /// </summary>
        enum LanguageScript
        {
            JavaScript,
            VisualBasicScript
        }

        /// <summary>
        /// Each setter returns early when its script is absent, so the diff tools registered here
        /// can be anywhere from none to all four.
        /// </summary>
        internal static void SetAllDiffTools(ClientConfigData configData)
        {
            SetMsWordDiffTool(configData);
            SetMsExcelDiffTool(configData);
            SetMsPptDiffTool(configData);
            SetOpenOfficeWriterDiffTool(configData);
        }

        /// <summary>
        /// The Word merge tool is skipped when merge-doc.exe is absent, but both Unity merge
        /// entries are always added.
        /// </summary>
        internal static void SetAllMergeTools(ClientConfigData configData)
        {
            SetMsWordMergeTool(configData);
            SetUnityYamlMergeTool(configData);
            SetUnityMetaFilesMergeTool(configData);
        }

        static void SetMsWordDiffTool(ClientConfigData configData)
        {
            string diffToolClause = GetMsWordDiffTool();

            // A null clause means the script file is missing, and in that case no entry is written
            // for these extensions.
            if (diffToolClause == null)
                return;

            FillToolsConfig.SetDiffTool(configData,
                ".doc;.docx",
                EnumRevisionType.enDirectory,
                new string[] { diffToolClause });
        }

        static void SetMsExcelDiffTool(ClientConfigData configData)
        {
            string diffToolClause = GetMsExcelDiffTool();

            if (diffToolClause == null)
                return;

            FillToolsConfig.SetDiffTool(configData,
                ".xls;.xlsx",
                EnumRevisionType.enDirectory,
                new string[] { diffToolClause });
        }

        static void SetMsPptDiffTool(ClientConfigData configData)
        {
            string diffToolClause = GetMsPptDiffTool();

            if (diffToolClause == null)
                return;

            FillToolsConfig.SetDiffTool(configData,
                ".ppt;.pptx",
                EnumRevisionType.enDirectory,
                new string[] { diffToolClause });
        }

        static void SetOpenOfficeWriterDiffTool(ClientConfigData configData)
        {
            string diffToolClause = GetOpenOfficeWriterDiffTool();

            if (diffToolClause == null)
                return;

            // The extension list is ".odt;.ods", and both extensions get the VBScript diff script.
            FillToolsConfig.SetDiffTool(configData,
                ".odt;.ods",
                EnumRevisionType.enDirectory,
                new string[] { diffToolClause });
        }

        static void SetMsWordMergeTool(ClientConfigData configData)
        {
            string mergeToolClause = GetMsWordMergeTool();

            if (mergeToolClause == null)
                return;

            FillToolsConfig.SetMergeTool(configData,
                ".doc;.docx",
                EnumRevisionType.enDirectory,
                new string[] { mergeToolClause });
        }

        static void SetUnityYamlMergeTool(ClientConfigData configData)
        {
            // The Unity merge path comes from GetUnityYAMLMergeInstallationPath.ForWindows and is
            // formatted without checking that it exists.
            string mergeToolClause = string.Format(
                DEFAULT_UNITY_MERGE_TOOL_FORMAT,
                GetUnityYAMLMergeInstallationPath.ForWindows());

            // Two commands are given for .prefab and .unity: the Unity merge command first, then
            // the default text merge tool.
            FillToolsConfig.SetMergeTool(configData,
                ".prefab;.unity",
                EnumRevisionType.enDirectory,
                new string[] { mergeToolClause, DiffMergeToolConfig.GetDefaultTxtMergeTool() });
        }

        static void SetUnityMetaFilesMergeTool(ClientConfigData configData)
        {
            // The .meta extension is registered under enTextFile instead of enDirectory and gets
            // only the default text merge tool.
            FillToolsConfig.SetMergeTool(configData,
                ".meta",
                EnumRevisionType.enTextFile,
                new string[] { DiffMergeToolConfig.GetDefaultTxtMergeTool() });
        }

        static string GetMsWordDiffTool()
        {
            return GetConfiguredScript(
                DEFAULT_DIFF_SCRIPT_FORMAT,
                DEFAULT_MSWORD_DIFF_SCRIPT,
                LanguageScript.JavaScript);
        }

        static string GetMsExcelDiffTool()
        {
            return GetConfiguredScript(
                DEFAULT_DIFF_SCRIPT_FORMAT,
                DEFAULT_MSEXCEL_DIFF_SCRIPT,
                LanguageScript.JavaScript);
        }

        static string GetMsPptDiffTool()
        {
            return GetConfiguredScript(
                DEFAULT_DIFF_SCRIPT_FORMAT,
                DEFAULT_MSPPT_DIFF_SCRIPT,
                LanguageScript.JavaScript);
        }

        static string GetOpenOfficeWriterDiffTool()
        {
            return GetConfiguredScript(
                DEFAULT_DIFF_SCRIPT_FORMAT,
                DEFAULT_OPEN_OFFICE_WRITER_DIFF_SCRIPT,
                LanguageScript.VisualBasicScript);
        }

        static string GetMsWordMergeTool()
        {
            return GetConfiguredTool(
                DEFAULT_MERGE_TOOL_FORMAT,
                DEFAULT_MSWORD_MERGE_TOOL);
        }

        static string GetConfiguredScript(
            string scriptFormat,
            string scriptFileName,
            LanguageScript language)
        {
            string scriptFullPath = GetScriptFullPath(scriptFileName);

            // Returning null here is how every caller learns it should skip registering the tool.
            if (!File.Exists(scriptFullPath))
                return null;

            return string.Format(
                scriptFormat,
                scriptFullPath,
                GetScriptLanguageCode(language));
        }

        /// <summary>
        /// Uses the same diffscripts folder lookup as the scripts, so merge-doc.exe must also sit
        /// in that folder; the format has one slot, for the tool path.
        /// </summary>
        static string GetConfiguredTool(
            string toolFormat,
            string toolFilename)
        {
            string toolFullPath = GetScriptFullPath(toolFilename);

            if (!File.Exists(toolFullPath))
                return null;

            return string.Format(toolFormat, toolFullPath);
        }

        static string GetScriptLanguageCode(LanguageScript language)
        {
            switch (language)
            {
                case LanguageScript.JavaScript:
                    return "javascript";

                case LanguageScript.VisualBasicScript:
                    return "vbscript";
            }

            // Only a value outside the two enum members reaches this fallback.
            return "unknownscript";
        }

        /// <summary>
        /// The path is rebuilt on each call from the directory of the executing assembly, with no
        /// caching.
        /// </summary>
        static string GetScriptFullPath(string scriptFileName)
        {
            string assemblyDir = AssemblyLocation.GetAssemblyDirectory(Assembly.GetExecutingAssembly());
            string scriptDir = Path.Combine(assemblyDir, DIFF_SCRIPTS_DIR_NAME);
            return Path.Combine(scriptDir, scriptFileName);
        }

        const string DIFF_SCRIPTS_DIR_NAME = "diffscripts";

        const string DEFAULT_DIFF_SCRIPT_FORMAT =
            "wscript.exe \"{0}\" \"@sourcefile\" \"@destinationfile\" //E:{1}";

        /// <summary>
        /// The Word merge tool receives the destination file before the source file and then the
        /// output path.
        /// </summary>
        const string DEFAULT_MERGE_TOOL_FORMAT =
            "\"{0}\" \"@destinationfile\" \"@sourcefile\"  \"@output\"";

        const string DEFAULT_MSWORD_DIFF_SCRIPT = "diff-doc.js";
        const string DEFAULT_MSEXCEL_DIFF_SCRIPT = "diff-xls.js";
        const string DEFAULT_MSPPT_DIFF_SCRIPT = "diff-ppt.js";
        const string DEFAULT_OPEN_OFFICE_WRITER_DIFF_SCRIPT = "diff-odt.vbs";
        const string DEFAULT_MSWORD_MERGE_TOOL = "merge-doc.exe";

        /// <summary>
        /// Arguments go in the order base, source, destination, output, after the "merge -p"
        /// options.
        /// </summary>
        const string DEFAULT_UNITY_MERGE_TOOL_FORMAT = "\"{0}\" merge -p \"@basefile\" \"@sourcefile\" \"@destinationfile\" \"@output\"";
    }
}
