/*
 * Holds ends-with rules bucketed by a key made from their last characters and reports whether a
 * path ends with any of them. Build registers the instance as the key generator of the
 * DistributedStringRuleList, so rules and looked-up paths are keyed alike.
 */
using System;
using System.Collections.Generic;

using Codice.Utils;

namespace Codice.CM.Common.Matcher
{
    internal class DistributedEndsWithRules : IKeyGenerator
    {
        internal static DistributedEndsWithRules Build(
            List<string> endsWithRules,
            IEqualityComparer<string> pathComparer,
            System.StringComparison pathComparison)
        {
            DistributedEndsWithRules result = new DistributedEndsWithRules();
            result.mPathComparison = pathComparison;
            result.mDistributedList = DistributedStringRuleList.Build(
                endsWithRules, result, pathComparer);
            return result;
        }

        // IKeyGenerator
        public string CalculateKey(string path, int keySize)
        {
            // Keeps the last keySize characters: "main.cs" with keySize 3 gives ".cs".
            return path.Substring(path.Length - keySize, keySize);
        }

        // Accepts a path and checks if it matches with any of the rules in the list.
        internal bool Match(string path)
        {
            IList<string> endsWith = mDistributedList.GetRulesForPath(path);

            if (endsWith == null)
                return false;

            foreach (string rule in endsWith)
            {
                // The key bucket only narrows the candidates; this comparison decides the match.
                if (path.EndsWith(rule, mPathComparison))
                    return true;
            }
            return false;
        }

        DistributedEndsWithRules() { }

        StringComparison mPathComparison;
        DistributedStringRuleList mDistributedList;
    }
}
