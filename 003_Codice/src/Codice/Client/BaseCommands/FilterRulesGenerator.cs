/*
 * Builds filter rule lines from a list of paths, one rule per path, by extension, by path relative
 * to the workspace, or by file name. Rules for FilterOperationType.Add are written as is; any
 * other operation type gets a leading '!'. Paths that yield no rule are skipped, and duplicate
 * rules are dropped while keeping the order of first occurrence.
 */
using System.Collections.Generic;
using System.IO;

using Codice.CM.Common;

namespace Codice.Client.BaseCommands
{
    public class FilterRulesGenerator
    {
        public static string[] GenerateRules(List<string> paths, string workspacePath,
            FilterActions filterAction, FilterOperationType operationType)
        {
            List<string> resultList = new List<string>();

            foreach (string path in paths)
            {
                string rule = GenerateRule(
                    path, workspacePath, filterAction, operationType);

                if (rule == null)
                    continue;

                resultList.Add(rule);
            }

            resultList = RemoveDuplicates(resultList);

            return resultList.ToArray();
        }

        /// <summary>
        /// Linear Contains per item, so the cost grows with the square of the list length.
        /// </summary>
        static List<string> RemoveDuplicates(List<string> src)
        {
            List<string> result = new List<string>();
            foreach (string item in src)
            {
                if (result.Contains(item))
                    continue;

                result.Add(item);
            }

            return result;
        }

        static string GenerateRule(string path, string workspacePath,
            FilterActions filterAction, FilterOperationType operationType)
        {
            switch (filterAction)
            {
                case FilterActions.ByExtension:
                    return GetRulesByExtension(path, operationType);

                case FilterActions.ByFullPath:
                    return GetRuleByFullPath(path, workspacePath, operationType);

                case FilterActions.ByName:
                    return GetRulesByName(path, operationType);
            }

            // A FilterActions value not handled above yields null, which GenerateRules skips.
            return null;
        }

        static string GetRulesByExtension(string path, FilterOperationType operationType)
        {
            // Example: "C:\wk\src\a.cs" gives "*.cs", or "!*.cs" when not Add; a path with no
            // extension gives null and no rule.
            string extension = Path.GetExtension(path);

            if (extension == null || extension == string.Empty)
                return null;

            return PrefixedRule("*" + extension, operationType);
        }

        static string GetRuleByFullPath(string path, string workspacePath, FilterOperationType operationType)
        {
            CmAssert.AssertIsNotNull(path);

            // Every occurrence of workspacePath is removed, then backslashes become slashes.
            // Example: workspace "C:\wk" and path "C:\wk\src\a.cs" give "/src/a.cs".
            string completeFilterPath = path.Replace(workspacePath, "").Replace("\\", "/");
            // When the path equals the workspace path the result is empty, and it becomes "/".
            if (completeFilterPath.Length == 0 || completeFilterPath[0] != '/')
            {
                completeFilterPath = ('/' + completeFilterPath);
            }

            return PrefixedRule(completeFilterPath, operationType);
        }

        static string GetRulesByName(string path, FilterOperationType operationType)
        {
            // Example: "C:\wk\src\a.cs" gives "a.cs"; a path ending in a separator gives an empty
            // name.
            return PrefixedRule(Path.GetFileName(path), operationType);
        }

        static string PrefixedRule(string rule, FilterOperationType operationType)
        {
            if (operationType == FilterOperationType.Add)
                return rule;

            return "!" + rule;
        }
    }
}
