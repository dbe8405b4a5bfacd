/*
 * Builds a copy of a workspace selector with one new RepositorySelector per entry, copying name,
 * mount, root and items, and checks that each repository name resolves through SelectorHandler.
 */
using System.Collections.Generic;

using Codice.CM.Common;
using Codice.CM.Common.Selectors;

namespace Codice.CM.WorkspaceServer
{
    public class SelectorTranslator
    {
        /// <summary>
        /// Returns null for a null selector; a repository name that doesn't resolve fails the
        /// REP_NOT_FOUND check.
        /// </summary>
        public static WorkspaceSelector GetEquivalentSelector(WorkspaceSelector selector)
        {
            if (selector == null)
                return null;

            WorkspaceSelector equivSelector = new WorkspaceSelector();
            equivSelector.Selectors = new RepositorySelector[selector.Selectors.Length];

            for (int i = 0; i < selector.Selectors.Length; i++)
            {
                RepositorySelector repSelector = selector.Selectors[i];

                RepositoryInfo repInfo = SelectorHandler.Get()
                    .GetSelectorRepository(repSelector.name);

                CmAssert.CheckCmNull(repInfo, "REP_NOT_FOUND", repSelector.name);

                // Copied into a new array, so replacing entries in one selector's item array
                // doesn't change the other's.
                List<ItemSelector> itemSelectors = new List<ItemSelector>(repSelector.items);

                equivSelector.Selectors[i] = new RepositorySelector();

                equivSelector.Selectors[i].name = repSelector.name;
                equivSelector.Selectors[i].mount = repSelector.mount;
                equivSelector.Selectors[i].root = repSelector.root;
                equivSelector.Selectors[i].items = itemSelectors.ToArray();
            }

            return equivSelector;
        }
    }
}
