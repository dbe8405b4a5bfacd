/*
 * Assembles a WorkspaceSelector from a sequence of calls made in order. CreateRepositorySelector
 * opens a repository and CreateItemSelector opens an item. The branch, label, checkout and shelve
 * calls set fields on the most recent item. AddItemSelectors moves the pending items onto the most
 * recent repository, and BuildWorkspaceSelector takes all the repositories. Both lists act as
 * pending buffers that these steps clear.
 */
using System.Collections.Generic;

using Codice.Client.Common;
using Codice.CM.Common.Selectors;

namespace Codice.Client.Selector
{
    public class WorkspaceSelectorBuilder
    {
        public WorkspaceSelector BuildWorkspaceSelector()
        {
            WorkspaceSelector selector = new WorkspaceSelector();

            // Clearing after the copy lets the next selector start empty; pending item selectors
            // are not cleared here.
            selector.Selectors = mRepositorySelectors.ToArray();
            mRepositorySelectors.Clear();

            return selector;
        }

        /// <summary>
        /// A repository name may appear only once until the next build, and a repeat throws
        /// CmClientException. Names are compared with ordinal, case-sensitive string equality.
        /// </summary>
        public void CreateRepositorySelector(string name) {
            if (ContainsRepository(name))
                throw new CmClientException("ONLY_ONE_REP_RULE_BY_REP", name);

            RepositorySelector selector = new RepositorySelector();
            selector.name = name;
            mRepositorySelectors.Add(selector);
        }

        bool ContainsRepository(string name)
        {
            foreach (RepositorySelector selector in mRepositorySelectors) {
                if (selector.name == name)
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Returns null when no repository selector has been created since the last build.
        /// </summary>
        public RepositorySelector GetCurrentRepositorySelector()
        {
            int index = mRepositorySelectors.Count - 1;
            if (index >= mRepositorySelectors.Count || index < 0)
                return null;
            return mRepositorySelectors[index];
        }

        public void CreateItemSelector(string path)
        {
            ItemSelector selector = new ItemSelector();
            selector.path = path;
            selector.recursive = true;
            mItemSelectors.Add(selector);
        }

        /// <summary>
        /// Requires at least one item selector, because the list indexer throws
        /// ArgumentOutOfRangeException when the list is empty. Every call that sets a branch,
        /// label, checkout or shelve must therefore follow CreateItemSelector.
        /// </summary>
        public ItemSelector GetCurrentItemSelector()
        {
            return mItemSelectors[mItemSelectors.Count - 1];
        }

        public void CreateBranchSelector(string name)
        {
            BranchSelector branch = new BranchSelector();
            branch.name = name;
            branch.smart = false;
            GetCurrentItemSelector().branch = branch;
        }

        /// <summary>
        /// A smart branch also sets the item's checkout branch to the same name.
        /// </summary>
        public void CreateSmartBranchSelector(string name)
        {
            BranchSelector branch = new BranchSelector();
            branch.name = name;
            branch.smart = true;
            GetCurrentItemSelector().branch = branch;

            CreateCheckoutBranch(name);
        }

        public void CreateLabelSelector(string name)
        {
            LabelSelector label = new LabelSelector();
            label.name = name;
            GetCurrentItemSelector().label = label;
        }

        public void CreateCheckoutBranch(string name)
        {
            CheckoutBranch checkoutBranch = new CheckoutBranch();
            checkoutBranch.name = name;
            GetCurrentItemSelector().checkout = checkoutBranch;
        }

        internal void CreateShelveSelector(string name) {
            ShelveSelector sel = new ShelveSelector();
            sel.name = name;
            GetCurrentItemSelector().shelve = sel;
        }

        /// <summary>
        /// Replaces the repository's items rather than appending to them. With no repository
        /// selector, the pending items stay in the list for a later call.
        /// </summary>
        public void AddItemSelectors()
        {
            RepositorySelector repsel = GetCurrentRepositorySelector();
            if (repsel == null)
                return;
            repsel.items = mItemSelectors.ToArray();
            mItemSelectors.Clear();
        }

        List<RepositorySelector> mRepositorySelectors = new List<RepositorySelector>();
        List<ItemSelector> mItemSelectors = new List<ItemSelector>();
    }
}
