using System;
using System.Collections.Generic;

using Codice.Utils;

namespace Codice.CM.Common.Matcher
{
    /// <summary>
    /// Prefix rules grouped by key, where the key is the first keySize characters of a path.
    /// </summary>
    internal class DistributedStartWithRules : IKeyGenerator
    {
        internal static DistributedStartWithRules Build(
            List<string> endsWithRules,
            IEqualityComparer<string> pathComparer,
            System.StringComparison pathComparison)
        {
            DistributedStartWithRules result = new DistributedStartWithRules();
            result.mPathComparison = pathComparison;
            result.mDistributedList = DistributedStringRuleList.Build(
                endsWithRules, result, pathComparer);
            return result;
        }

        // IKeyGenerator
        public string CalculateKey(string path, int keySize)
        {
            // For example, path "src/lib" with keySize 3 gives "src".
            return path.Substring(0, keySize);
        }

        // Accepts a path and checks if it matches with any of the rules in the list.
        // The returned value is the matching rule, or null if none matches.
        internal string GetLongestRuleForPath(string path)
        {
            IList<string> startsWith = mDistributedList.GetRulesForPath(path);

            if (startsWith == null)
                return null;

            // The first matching rule is returned, so it is the longest only if GetRulesForPath
            // yields candidates longest first.
            foreach (string rule in startsWith)
            {
                if (path.StartsWith(rule, mPathComparison))
                    return rule;
            }
            return null;
        }

        DistributedStartWithRules() { }

        StringComparison mPathComparison;
        DistributedStringRuleList mDistributedList;
    }
}
