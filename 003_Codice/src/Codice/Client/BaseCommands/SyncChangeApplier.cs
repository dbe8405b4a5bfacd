/*
 * Applies sync changes to the server tree. Modified content, deletions and renames are dispatched
 * to their handlers, and any other change type is silently skipped. Added items always go through
 * the normal add path.
 */
using Codice.CM.Common.Tree;
using Codice.Client.BaseCommands.Import;
using static Codice.Client.BaseCommands.Import.Commit;

namespace Codice.Client.BaseCommands
{
    internal class SyncChangeApplier : ChangeApplier
    {
        internal SyncChangeApplier(ImportTreeOperations treeOps, ServerTree serverTree, TreeLoader treeLoader)
            : base(treeOps, serverTree, treeLoader)
        {
        }

        protected override void ApplyChange(Change change)
        {
            if (change is ModifiedContent)
            {
                ApplyModified(change as ModifiedContent);
            }
            else if (change is Deleted)
            {
                ApplyDeleted(change as Deleted);
            }
            else if (change is Renamed)
            {
                ApplyRenamed(change as Renamed);
            }
        }

        protected override void ApplyModified(ModifiedContent m)
        {
            // The mapped path is written back into the change, so every later step and any later
            // reader of the change use the mapped form.
            m.Path = GetPath(m.Path);

            TreeNode prev = mServerTree.Find(m.Path);

            // If the handling for already loaded items deals with the change, it stops here.
            // Otherwise it is treated as a normal checkout.
            if (ProcessModifiedBasedOnLoaded(m, prev))
                return;

            ProcessNormalCheckout(m);
        }

        protected override void ApplyAdded(ModifiedContent m)
        {
            ProcessNormalAdd(m);
        }

        protected override string GetPathForMissingParents(Change change)
        {
            // The base result is returned unchanged when it has text. A null or empty result
            // becomes an empty string, so callers never get null.
            string path = base.GetPathForMissingParents(change);

            if (!string.IsNullOrEmpty(path))
                return path;

            return string.Empty;
        }
    }
}
