/*
 * Decides whether a configured merge program is one of the Plastic merge tools, so callers can
 * treat it differently from a third-party tool. CheckMerge reduces the program path to its bare
 * file name, then tries the text merge tool, the binary merge tool and the semantic merge tool in
 * that order, stopping at the first match. Each tool is recognised either as its own executable,
 * compared case-insensitively, or as the GUI process started with a leading keyword argument. The
 * GUI process name depends on the platform.
 */
using System;
using System.IO;

namespace Codice.Client.BaseCommands
{
    public static class IsPlasticTool
    {
        public static bool CheckMerge(string program, string args)
        {
            string tool = Path.GetFileNameWithoutExtension(program);

            // Example: "C:\tools\MacMergeTool.exe" becomes "MacMergeTool", which matches the
            // "macmergetool" entry case-insensitively and returns true here.
            if (CheckXMerge(tool, args))
                return true;

            if (CheckBinaryMerge(tool, args))
                return true;

            // Receives the full program path rather than the stripped name, because
            // CheckSemanticMerge strips the extension itself.
            return CheckSemanticMerge(program, args);
        }

        public static bool CheckSemanticMerge(string tool, string args)
        {
            string fileName = Path.GetFileNameWithoutExtension(tool);

            return IsIntegratedSemanticMergeTool(fileName, args) ||
                IsStandaloneSemanticMergeTool(fileName);
        }

        public static bool CheckBinaryMerge(string tool, string args)
        {
            string fileName = Path.GetFileNameWithoutExtension(tool);

            return IsIntegratedBinMergeTool(fileName, args) ||
                IsStandaloneBinMergeTool(fileName);
        }

        /// <summary>
        /// Matches only when the arguments begin with "semanticmerge" and the tool name equals the
        /// GUI process name exactly, with case counted. Empty or null arguments never match.
        /// </summary>
        static bool IsIntegratedSemanticMergeTool(
            string tool, string args)
        {
            if (string.IsNullOrEmpty(args))
                return false;

            if (!args.StartsWith(PLASTICGUI_SEMANTICMERGETOOL_ARGUMENT))
                return false;

            return tool.Equals(GetPlasticProcessName());
        }

        static bool IsStandaloneSemanticMergeTool(string toolName)
        {
            return SEMANTIC_TOOL_NAME.Equals(toolName, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Same test as the semantic case, but with the "binmerge" keyword.
        /// </summary>
        static bool IsIntegratedBinMergeTool(
            string tool, string args)
        {
            if (string.IsNullOrEmpty(args))
                return false;

            if (!args.StartsWith(PLASTICGUI_BINMERGETOOL_ARGUMENT))
                return false;

            return tool.Equals(GetPlasticProcessName());
        }

        static bool IsStandaloneBinMergeTool(string toolName)
        {
            return BINMERGETOOL_NAME.Equals(toolName, StringComparison.OrdinalIgnoreCase);
        }

        static bool CheckXMerge(string toolName, string args)
        {
            return IsIntegratedXMergeTool(toolName, args) ||
                IsStandaloneXMergeTool(toolName);
        }

        /// <summary>
        /// Same test again with the "xmerge" keyword, e.g. program "plastic" with args "xmerge -s=a
        /// -d=b" on Windows.
        /// </summary>
        static bool IsIntegratedXMergeTool(
            string tool, string args)
        {
            if (string.IsNullOrEmpty(args))
                return false;

            if (!args.StartsWith(PLASTICGUI_MERGETOOL_ARGUMENT))
                return false;

            return tool.Equals(GetPlasticProcessName());
        }

        /// <summary>
        /// Matches any name in the legacy list, ignoring case.
        /// </summary>
        static bool IsStandaloneXMergeTool(string tool)
        {
            foreach (string legacy in mLegacyXMergeTools)
            {
                if (legacy.Equals(tool, StringComparison.OrdinalIgnoreCase))
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Returns "plastic" on Windows and "plasticgui" elsewhere. The integrated-tool checks
        /// compare against this value with case counted.
        /// </summary>
        static string GetPlasticProcessName()
        {
            if (Codice.Utils.PlatformIdentifier.IsWindows())
                return PLASTIC_PROCESS_NAME_WINDOWS;

            return PLASTIC_PROCESS_NAME;
        }

        const string BINMERGETOOL_NAME = "binmergetool";
        const string SEMANTIC_TOOL_NAME = "semanticmergetool";

        const string PLASTIC_PROCESS_NAME = "plasticgui";
        const string PLASTIC_PROCESS_NAME_WINDOWS = "plastic";
        const string PLASTICGUI_MERGETOOL_ARGUMENT = "xmerge";
        const string PLASTICGUI_BINMERGETOOL_ARGUMENT = "binmerge";
        const string PLASTICGUI_SEMANTICMERGETOOL_ARGUMENT = "semanticmerge";

        /// <summary>
        /// Names of standalone text merge executables that are still recognised as the Plastic text
        /// merge tool.
        /// </summary>
        static string[] mLegacyXMergeTools = new string[]
        {
            "gtkmergetool", "macmergetool", "mergetool"
        };
    }
}
