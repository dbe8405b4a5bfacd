/*
 * Reads and adjusts merge tool command lines from the client configuration. A tool is recognised
 * by name within the command text. The last occurrence of the name must either start the string or
 * follow a directory separator, and must either end the string or be followed by a space or a dot.
 * That test drives detection of the platform's own merge tools, the silenced copy that appends
 * automatic and silent flags to them, and the Unity YAML merge check.
 * UpdateUnityYamlMergeToolForWindows rewrites matching entries in the saved configuration to point
 * at the Unity path it finds.
 */
using System;
using System.IO;

using Codice.Client.Common;
using Codice.CM.Common;
using Codice.Utils;

namespace Codice.Client.BaseCommands.Merge
{
    internal static class MergeToolConfiguration
    {
        internal const string LEGACY_WINDOWS_MERGETOOL_NAME = "mergetool";
        internal const string LEGACY_MAC_MERGETOOL_NAME = "macmergetool";
        internal const string LEGACY_GTK_MERGETOOL_NAME = "gtkmergetool";

        internal const string SEMANTICMERGETOOL_NAME = "semanticmergetool";
        const string MAC_SEMANTICMERGETOOL_NAME = "semanticmerge";

        const string UNITY_YAML_MERGETOOL_NAME = "UnityYAMLMerge";

        /// <summary>
        /// Symbolic links are looked up as text files, so they get the text file tools configured
        /// for that path.
        /// </summary>
        internal static MergeToolData GetMergeTool(EnumRevisionType fileType, string path)
        {
            // Ignore LINKS for getting merge tool.
            if (fileType == EnumRevisionType.enSymLink)
                return ClientConfig.Get().GetMergeTools(EnumRevisionType.enTextFile, path);

            return ClientConfig.Get().GetMergeTools(fileType, path);
        }

        /// <summary>
        /// True when any configured tool is the legacy or semantic merge tool for the current
        /// platform; a null or empty list gives false.
        /// </summary>
        internal static bool IsPlasticMergeToolConfigured(MergeToolData mergetool)
        {
            if (mergetool.Tools == null)
                return false;

            if (mergetool.Tools.Length < 1)
                return false;

            foreach (string tool in mergetool.Tools)
            {
                if (IsPlasticMergeTool(tool))
                    return true;
            }

            return false;
        }

        /// <summary>
        /// Builds a new Tools array so the input's entries are not changed. Tools that do not match
        /// are copied as they are, and matching ones get extra flags from GetSilencedMergeTool.
        /// </summary>
        internal static MergeToolData GetSilencedMergeToolDataCopy(MergeToolData mergeToolData)
        {
            MergeToolData result = new MergeToolData();
            result.FileExtensions = mergeToolData.FileExtensions;
            result.FileType = mergeToolData.FileType;
            result.Tools = new string[mergeToolData.Tools.Length];

            for (int i = 0; i < result.Tools.Length; i++)
            {
                if (!IsPlasticMergeTool(mergeToolData.Tools[i]))
                {
                    result.Tools[i] = mergeToolData.Tools[i];
                    continue;
                }

                result.Tools[i] = GetSilencedMergeTool(mergeToolData.Tools[i]);
            }

            return result;
        }

        internal static bool UpdateUnityYamlMergeToolForWindows(
            string oldTool, out string updatedTool)
        {
            updatedTool = null;

            // Only commands that start with the quoted default Unity path or the quoted Unity
            // install directory are candidates.
            if (!IsDefaultUnityYamlMergeTool(oldTool) &&
                !IsHubVersionedUnityYamlMergeTool(oldTool))
            {
                return false;
            }

            string newInstallationPath = GetUnityYAMLMergeInstallationPath.ForWindows();

            // we don't want to update to a path that doesn't exist
            if (!File.Exists(newInstallationPath))
                return false;

            // replace the old install path to the new one.
            // e.g.: just update the version using  /UnityYAMLMerge.exe
            ArgsParser parser = new ArgsParser(oldTool, false); // to get the program
            // Only the program part is replaced, so the arguments are kept; Replace swaps every
            // occurrence of that text in the command.
            string newTool = oldTool.Replace(parser.Program, newInstallationPath);

            // same path, no change required
            if (string.Equals(oldTool, newTool, StringComparison.OrdinalIgnoreCase))
                return false;

            ClientConfig clConfig = ClientConfig.Get();
            ClientConfigData currentClConfig = clConfig.GetClientConfigData();

            bool bFound = false;
            foreach (MergeToolData toolData in currentClConfig.MergeTools)
            {
                // Every entry equal to the old command, ignoring case, is rewritten, across all
                // file types.
                for (int i = 0; i < toolData.Tools.Length; i++)
                {
                    if (!string.Equals(toolData.Tools[i], oldTool, StringComparison.OrdinalIgnoreCase))
                        continue;

                    toolData.Tools[i] = newTool;
                    bFound = true;
                }
            }

            // if we don't find the tool it means they don't have UnityYaml as the default mergetools.
            if (!bFound)
                return false;

            // config should contain our updated mergetool
            clConfig.Save(currentClConfig);
            // updatedTool is set only after the configuration has been saved; every false return
            // leaves it null.
            updatedTool = newTool;
            return true;
        }

        internal static bool IsUnityMergeTool(string tool)
        {
            if (string.IsNullOrEmpty(tool))
                return false;

            return IsMergeTool(tool, UNITY_YAML_MERGETOOL_NAME);
        }

        static bool IsPlasticMergeTool(string tool)
        {
            if (string.IsNullOrEmpty(tool))
                return false;

            if (IsMergeTool(tool, GetLegacyMergetoolName()))
                return true;

            return IsMergeTool(tool, GetSemanticMergetoolName());
        }

        /// <summary>
        /// Example on Windows with the name "mergetool": in "C:\bin\semanticmergetool.exe" the last
        /// match is preceded by 'c', so it fails. In "C:\bin\mergetool.exe -a" the match is
        /// preceded by '\' and followed by '.', so it passes. Only the last occurrence is tested,
        /// so an earlier valid occurrence is ignored.
        /// </summary>
        static bool IsMergeTool(string tool, string toolName)
        {
            int startIndex = tool.LastIndexOf(toolName);

            if (!IsToolStartIndexCorrect(tool, startIndex))
                return false;

            return IsToolEndIndexCorrect(tool, startIndex + toolName.Length);
        }

        /// <summary>
        /// Arguments are checked as whole space-separated tokens. For example, "mergetool -s=x"
        /// becomes "mergetool -s=x -a --silent", and a semantic tool without --merge-decl also gets
        /// " --merge-decl".
        /// </summary>
        static string GetSilencedMergeTool(string mergeTool)
        {
            string result = mergeTool;

            string[] mergeToolArgs = mergeTool.Split(
                new char[] { ' ' },
                StringSplitOptions.RemoveEmptyEntries);

            if (!IsArgumentInMergeTool("-a", mergeToolArgs) &&
                !IsArgumentInMergeTool("--automatic", mergeToolArgs))
            {
                result += " -a";
            }

            if (!IsArgumentInMergeTool("--silent", mergeToolArgs))
                result += " --silent";

            // Only the semantic merge tool takes --merge-decl; legacy tools return here.
            if (!IsMergeTool(mergeTool, GetSemanticMergetoolName()))
                return result;

            if (!IsArgumentInMergeTool("--merge-decl", mergeToolArgs))
                result += " --merge-decl";

            return result;
        }

        static bool IsArgumentInMergeTool(string argument, string[] mergetool)
        {
            foreach (string toolPart in mergetool)
            {
                // Exact, case-sensitive token comparison, so "--silent=true" does not count as
                // "--silent".
                if (toolPart == argument)
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Windows uses mergetool, macOS uses macmergetool, and every other platform uses
        /// gtkmergetool.
        /// </summary>
        static string GetLegacyMergetoolName()
        {
            if (PlatformIdentifier.IsWindows())
                return LEGACY_WINDOWS_MERGETOOL_NAME;

            if (PlatformIdentifier.IsMac())
                return LEGACY_MAC_MERGETOOL_NAME;

            return LEGACY_GTK_MERGETOOL_NAME;
        }

        /// <summary>
        /// On macOS the semantic tool is named semanticmerge; on other platforms it is
        /// semanticmergetool.
        /// </summary>
        static string GetSemanticMergetoolName()
        {
            if (PlatformIdentifier.IsMac())
                return MAC_SEMANTICMERGETOOL_NAME;

            return SEMANTICMERGETOOL_NAME;
        }

        static bool IsDefaultUnityYamlMergeTool (string tool)
        {
            return tool.StartsWith(
                string.Format("\"{0}\"", GetUnityYAMLMergeInstallationPath.UNITYMERGE_TOOL_WINDOWS_DEFAULT),
                StringComparison.OrdinalIgnoreCase);
        }

        static bool IsHubVersionedUnityYamlMergeTool(string tool)
        {
            // 'UnityYAMLMerge.exe will be included in tool depending on the preferences. Check whether the start of script is the directory
            // where Unity is located
            return tool.StartsWith(
                "\"" + GetUnityYAMLMergeInstallationPath.UNITYMERGE_TOOL_WINDOWS_DIRECTORY,
                StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// A name at index 0 counts. Otherwise it must follow the platform's directory separator,
        /// so on Windows a '/' before it fails.
        /// </summary>
        static bool IsToolStartIndexCorrect(string tool, int startIndex)
        {
            if (startIndex < 0)
                return false;

            if (startIndex == 0)
                return true;

            return tool[startIndex - 1] == Path.DirectorySeparatorChar;
        }

        /// <summary>
        /// Accepts a name at the very end, or one followed by a space (arguments) or a dot (an
        /// extension such as .exe).
        /// </summary>
        static bool IsToolEndIndexCorrect(string tool, int endIndex)
        {
            if (endIndex >= tool.Length)
                return true;

            return (tool[endIndex] == ' ' || tool[endIndex] == '.');
        }
    }
}
