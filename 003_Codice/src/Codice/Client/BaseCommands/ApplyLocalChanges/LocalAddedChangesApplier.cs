using System;
using System.Collections.Generic;
using System.IO;

using Codice.LogWrapper;
using Codice.CM.Common;
using Codice.CM.Common.Merge;
using Codice.Client.Commands;
using Codice.Client.Common;

namespace Codice.Client.BaseCommands.ApplyLocalChanges
{
    /// <summary>
    /// Applier class for local added changes.
    /// </summary>
    internal class LocalAddedChangesApplier
    {
        /// <summary>
        /// Undoing temporary changes relaxes the add and checkout checks. Other modes use the
        /// default options.
        /// </summary>
        internal LocalAddedChangesApplier(bool bAreTmpChangesToUndo)
        {
            mOpHandler = CmConnection.Get().GetOperationsHandler();

            if (!bAreTmpChangesToUndo)
                return;

            mAddOptions |= OpAddOptions.SkipUnderModifiableXlinkCheck;

            // Skip the check of lock xlinks inside modifiable parts of the repository, because
            // a tmp change from undo can be added in a previous added folder, and that folder might
            // contain a xlink to the repository, so, the undo tmp changes wizard will allow to undo
            // that changes, cause the project rules will be checked on the undo add operation and then
            // the undo would fail.
            mCoOptions |= OpCheckoutOptions.SkipLock | OpCheckoutOptions.SkipUnderModifiableXlinkCheck;
        }

        internal void ApplyAdded(
            WorkspaceInfo wkInfo,
            List<Difference> added,
            MergePathResolver pathResolver)
        {
            // With an empty list nothing is checked out or added, and nothing is logged.
            if (added.Count == 0)
                return;

            int timer = Environment.TickCount;

            List<AddInfo> treesToAdd = BuildTreesToAdd(
                wkInfo.ClientPath, added, pathResolver);

            // Need to checkout the parents of the modified items, because the object depot has
            // that logic, but the working mode differences doesn't have it.
            string[] parentsToCheckout = GetParentsToCheckout(treesToAdd);

            mOpHandler.OpCheckout(
                wkInfo, parentsToCheckout, mCoOptions);

            // Parents are checked out before adding. Adding into a directory that is not checked
            // out relies on that checkout.
            mOpHandler.AddItem(wkInfo, treesToAdd, mAddOptions);

            mLog.InfoFormat("Apply added (wk) in {0} ms", Environment.TickCount - timer);
        }

        /// <summary>
        /// Each distinct parent directory is listed once, in no defined order. Several added trees
        /// under one folder give one path.
        /// </summary>
        static string[] GetParentsToCheckout(List<AddInfo> treesToAdd)
        {
            Dictionary<string, object> parentsToCheckout =
                new Dictionary<string, object>();

            foreach (AddInfo addInfo in treesToAdd)
                parentsToCheckout[Path.GetDirectoryName(addInfo.Name)] = null;

            return new List<string>(parentsToCheckout.Keys).ToArray();
        }

        static List<AddInfo> BuildTreesToAdd(
            string wkPath,
            List<Difference> added,
            MergePathResolver pathResolver)
        {
            // Keyed by item id. A repeated item id keeps the last AddInfo built, and both
            // differences then attach that same object.
            Dictionary<long, AddInfo> trees = new Dictionary<long, AddInfo>(added.Count);

            // Directories must be added depth-first in order to ensure that the parent dirs are
            // already added when the child dirs are being added.
            AddInfoBuilder addInfoBuilder = new AddInfoBuilder();

            foreach (Difference difference in added)
                trees[difference.RevInfo.ItemId] = BuildAddInfo(
                    difference, wkPath, pathResolver, addInfoBuilder);

            List<AddInfo> infosToAdd = new List<AddInfo>();

            // A difference whose parent is also being added is nested under it, in the same pass.
            // Only trees whose parent already exists become roots, so input order does not matter.
            foreach (Difference difference in added)
            {
                AddInfo addInfo = trees[difference.RevInfo.ItemId];

                AddInfo treeParent;
                if (trees.TryGetValue(difference.ParentItemId, out treeParent))
                {
                    // The parent tree is already part of the trees to add. Just add this tree into
                    // the parent.
                    treeParent.Add(addInfo);
                }
                else
                {
                    // This is a root added. We need to set the name as the full destination path,
                    // because it's a root item.
                    string difPathWithoutWk = WorkspacePath.GetWorkspacePathFromCmPath(
                        wkPath, pathResolver.GetDifferencePath(difference), Path.DirectorySeparatorChar);

                    // Roots use the resolved difference path, relative to the workspace, because
                    // there is no parent node to supply the location.
                    addInfo.Name = difPathWithoutWk;
                    infosToAdd.Add(addInfo);
                }
            }

            return infosToAdd;
        }

        static AddInfo BuildAddInfo(
            Difference add,
            string wkPath,
            MergePathResolver pathResolver,
            AddInfoBuilder addInfoBuilder)
        {
            AddInfo addInfo = addInfoBuilder.CreateAddInfo(
                WorkspacePath.GetWorkspacePathFromCmPath(wkPath, add.Path, Path.DirectorySeparatorChar),
                MergePathOperations.GetName(add.Path),
                add.ItemFSProtection,
                add.RevInfo.Type == EnumRevisionType.enDirectory,
                add.RevInfo.Type == EnumRevisionType.enSymLink,
                true);

            addInfo.RevInfo = add.RevInfo;
            // The type is overwritten with the builder's initial type, so the revision matches
            // what gets created on disk.
            addInfo.RevInfo.Type = addInfo.InitialRevisionType;
            return addInfo;
        }

        static readonly ILog mLog = LogManager.GetLogger("LocalChangesApplier");

        private readonly IOperationsHandler mOpHandler;
        private readonly OpAddOptions mAddOptions = OpAddOptions.None;

        private readonly OpCheckoutOptions mCoOptions = OpCheckoutOptions.None;
    }
}
