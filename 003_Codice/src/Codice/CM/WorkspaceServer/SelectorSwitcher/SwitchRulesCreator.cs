/*
 * Maps each switch entry's repository to a rule of the workspace selector and collects the entry's
 * switch rule value under that rule's name. When several entries resolve to the same rule, the
 * last one wins. An entry with no matching rule, or one whose rule lists more than one path item,
 * stops the whole call with an error.
 */
namespace Codice.CM.WorkspaceServer.SelectorSwitcher
{
    using System.Collections;

    using Codice.Client.Commands;
    using Codice.Client.Common;
    using Codice.CM.Common;
    using Codice.CM.Common.Selectors;

    public static class SwitchRulesCreator
    {
        /// <summary>
        /// Keys are rule names and values come from GetSwitchRule. Both branches amount to an
        /// assignment, so a later entry replaces an earlier one.
        /// </summary>
        public static Hashtable CreateRules(WorkspaceSelector selector, SwitchToSelectorEntry[] entries)
        {
            Hashtable rules = new Hashtable();

            foreach (SwitchToSelectorEntry entry in entries)
            {
                RepositorySelector rule = FindSelectorEntryForRepository(
                    entry.repInfo, selector.Selectors);
                // Throws unless a rule was found, so rule is non-null below this line.
                CheckValidRule(rule, selector, entry);

                string switchRuleValue = entry.GetSwitchRule();

                if (!rules.ContainsKey(rule.name))
                {
                    rules.Add(rule.name, switchRuleValue);
                    continue;
                }

                rules[rule.name] = switchRuleValue;
            }

            return rules;
        }

        /// <summary>
        /// When no rule matches, a selector with exactly one rule gets its own message key. A rule
        /// that lists several path items is rejected.
        /// </summary>
        static void CheckValidRule(
            RepositorySelector rule,
            WorkspaceSelector selector,
            SwitchToSelectorEntry entry)
        {
            if (rule == null)
            {
                if (selector.Selectors.Length == 1)
                {
                    throw new CmClientException(
                        "SWITCH_SELECTOR_ERROR_NO_REP_FOUND_ONLY_ONE_RULE",
                        entry.repInfo.GetRepSpec().ToDisplayString());
                }

                throw new CmClientException(
                    "SWITCH_SELECTOR_ERROR_NO_REP_FOUND",
                    entry.repInfo.GetRepSpec().ToDisplayString());
            }

            if (rule.items.Length > 1)
            {
                throw new CmClientException(
                    "SWITCH_SELECTOR_ERROR_MULTIPLE_PATHS_IN_RULE",
                    entry.repInfo.GetRepSpec().ToDisplayString());
            }
        }

        /// <summary>
        /// Rule names without "@" get "@" plus the default server appended, and are then compared
        /// with the repository spec by exact, case-sensitive equality; the first match wins.
        /// Example: "code" with default server "host:8087" matches "code@host:8087". If no default
        /// server is set, unqualified names are skipped.
        /// </summary>
        static RepositorySelector FindSelectorEntryForRepository(
            RepositoryInfo repInfo, RepositorySelector[] selectorEntries)
        {
            string defaultServer = Codice.Client.Common.ClientConfig.Get().GetDefaultServer();
            string repSpecString = repInfo.GetRepSpec().ToString();

            foreach (RepositorySelector selectorEntry in selectorEntries)
            {
                string nameWithServer = selectorEntry.name;

                if (!nameWithServer.Contains("@"))
                {
                    if (string.IsNullOrEmpty(defaultServer))
                        continue;

                    nameWithServer = nameWithServer + "@" + defaultServer;
                }

                if (nameWithServer == repSpecString)
                    return selectorEntry;
            }

            return null;
        }
    }
}
