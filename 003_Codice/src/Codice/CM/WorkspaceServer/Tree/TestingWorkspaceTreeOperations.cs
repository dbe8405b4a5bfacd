/*
 * Extends the workspace tree operations with helpers that reach the cached workspace tree for
 * mWkInfo through WorkspaceTreeCache. The helpers expose its internal changes tree, its root node
 * and the xlink parents of a path, and they toggle the game UI flag, save the tree, or clean it
 * and drop it from the cache. CleanStructureChangesFromCmPath applies the undo-and-discard steps
 * that CleanStructureChanges uses at the root to any cm path, and it does not acquire the writer
 * lock.
 */
using System.Collections.Generic;

using Codice.Client.Commands;
using Codice.Client.Commands.Tree;
using Codice.Client.Commands.WkTree;
using Codice.CM.Common;
using Codice.CM.Common.Tree;
using Codice.Client.Common;

namespace Codice.CM.WorkspaceServer.Tree
{
   public class TestingWorkspaceTreeOperations : WorkspaceTreeOperations
   {
      public TestingWorkspaceTreeOperations(WorkspaceInfo wkInfo) : base(wkInfo)
      {
      }

      public TreeChangedNode GetInternalChangesTree()
      {
         return GetCurrentChangesTree();
      }

      public WorkspaceTreeNode GetWorkspaceTree()
      {
         return WorkspaceTreeCache.GetWorkspaceTree(mWkInfo).GetWorkspaceTree(
            mWkInfo.ClientPath, true);
      }

      public WorkspaceTreeNode GetInternalWorkspaceTree()
      {
         return WorkspaceTreeCache.GetWorkspaceTree(mWkInfo).UnsafeGetInternalRootNode();
      }

      public bool IsGameUIWorkspace()
      {
         return WorkspaceTreeCache.GetWorkspaceTree(mWkInfo).IsGameUIWorkspace();
      }

      public void SetAsGameUIWorkspace()
      {
         WorkspaceTreeCache.GetWorkspaceTree(mWkInfo).SetAsGameUIWorkspace();
      }

      public void SaveWorkspaceContent()
      {
         WorkspaceTreeCache.GetWorkspaceTree(mWkInfo).Save();
      }

      /// <summary>
      /// The cached tree is cleaned before its cache entry for this workspace is removed.
      /// </summary>
      public void CleanWorkspaceCachedContent()
      {
         WorkspaceTreeCache.GetWorkspaceTree(mWkInfo).Clean();
         WorkspaceTreeCache.RemoveWorkspaceTree(mWkInfo);
      }

      public List<XlinkWorkspaceTreeNode> GetXlinksParentsOf(string path)
      {
         return WorkspaceTreeCache.GetWorkspaceTree(mWkInfo).UnsafeGetXlinksParentsOf(path);
      }

      public void CleanStructureChangesFromCmPath(string cmPath)
      {
         WorkspaceTree wkTree = WorkspaceTreeCache.GetWorkspaceTree(mWkInfo);
         // Called with false; a null result means there is no changes tree and nothing to undo.
         TreeChangedNode changesTree = wkTree.UnsafeGetInternalChangesTree(false);

         if (changesTree == null)
            return;

         UndoStructureChanges.FromCmPath(
             cmPath, changesTree,
             new UnsafeGetWorkspaceXlink(wkTree),
             new UnsafeUpdateWorkspaceNodeRevisionAndFsProtection(
                 wkTree, TreeRevisionInfoCacheFactory.Get()),
             PathHelper.GetPathComparison());

         // The internal changes tree is dropped only when the undo leaves its root neither checked
         // out nor with children.
         if (changesTree.CheckedOut || changesTree.HasChildren)
            return;

         wkTree.UnsafeCleanInternalChangesTree();
      }

      public UncoTreeOperations BuildUncoTreeOperations()
      {
         return UncoTreeOperations.Build(mWkInfo);
      }
   }
}
