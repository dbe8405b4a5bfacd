/*
 * Decides whether a workspace lock blocks an operation by comparing process ids, and reports which
 * kind of operation holds the lock. The lock state is a process id where None means unlocked, so
 * IsOperationAllowed builds on IsLocked. ReadLockingOperationType finds a lock operation file
 * under the workspace config directory in a node tree, reads its text from local storage and
 * parses it into a LockingOperationType. GetLocalizationName then turns that kind into a display
 * name key.
 */
using System.IO;

using Codice.Client.Common;
using Codice.CM.Common;
using VcsTray.Vfs.Writable;
using VcsTray.Vfs.Writable.Tree;

namespace VcsTray.Vfs
{
    internal static class WorkspaceLock
    {
        /// <summary>
        /// Process id value that means no process holds the lock.
        /// </summary>
        internal const int None = 0;

        internal static bool IsLocked(int lockingProcessId)
        {
            return lockingProcessId != None;
        }
		
        /// <summary>
        /// An unlocked workspace lets any process proceed; a locked one only lets the holder
        /// through. For example, (0, 5678) gives true, (1234, 1234) gives true and (1234, 5678)
        /// gives false.
        /// </summary>
        internal static bool IsOperationAllowed(
            int lockingProcessId,
            int operationProcessId)
        {
            if (!IsLocked(lockingProcessId))
                return true;

            return lockingProcessId == operationProcessId;
        }

        /// <summary>
        /// Maps each listed operation kind to its localization key.
        /// </summary>
        internal static Localization.Name GetLocalizationName(LockingOperationType type)
        {
            switch (type)
            {
                case LockingOperationType.Add:
                    return Localization.Name.LockingOperationTypeAdd;
                case LockingOperationType.ApplyLocalChanges:
                    return Localization.Name.LockingOperationTypeApplyLocalChanges;
                case LockingOperationType.Checkin:
                    return Localization.Name.LockingOperationTypeCheckin;
                case LockingOperationType.Checkout:
                    return Localization.Name.LockingOperationTypeCheckout;
                case LockingOperationType.Copy:
                    return Localization.Name.LockingOperationTypeCopy;
                case LockingOperationType.Delete:
                    return Localization.Name.LockingOperationTypeDelete;
                case LockingOperationType.IncomingChanges:
                    return Localization.Name.LockingOperationTypeIncomingChanges;
                case LockingOperationType.Merge:
                    return Localization.Name.LockingOperationTypeMerge;
                case LockingOperationType.Move:
                    return Localization.Name.LockingOperationTypeMove;
                case LockingOperationType.Rebase:
                    return Localization.Name.LockingOperationTypeRebase;
                case LockingOperationType.Revert:
                    return Localization.Name.LockingOperationTypeRevert;
                case LockingOperationType.SetSelector:
                    return Localization.Name.LockingOperationTypeSetSelector;
                case LockingOperationType.Status:
                    return Localization.Name.LockingOperationTypeStatus;
                case LockingOperationType.Test:
                    return Localization.Name.LockingOperationTypeTest;
                case LockingOperationType.Undelete:
                    return Localization.Name.LockingOperationTypeUndelete;
                case LockingOperationType.Undo:
                    return Localization.Name.LockingOperationTypeUndo;
                case LockingOperationType.Update:
                    return Localization.Name.LockingOperationTypeUpdate;
                case LockingOperationType.WorkspaceTree:
                    return Localization.Name.LockingOperationTypeWorkspaceTree;
            }
            // Any kind without a case, including None, falls back to the None key.
            return Localization.Name.LockingOperationTypeNone;
        }

        /// <summary>
        /// Returns None when the file is absent and also when any step fails, so callers cannot
        /// tell a missing file from an unreadable or unparsable one.
        /// </summary>
        internal static LockingOperationType ReadLockingOperationType(
            Node root,
            WorkspaceLocalFiles localFiles)
        {
            try
            {
                // The config directory name comes from the client configuration, not a fixed
                // string.
                string wkConfigDir = ClientConfig.Get().GetWkConfigDir();

                // The lock file is expected directly under the config directory node, which sits
                // directly under root.
                Node? operationNode = root.
                    GetChildByName(wkConfigDir).
                    GetChildByName("plastic.lck.operation");
                if (operationNode == null)
                    return LockingOperationType.None;

                // Tree nodes carry only ids; the file contents live at a local path resolved from
                // the node id.
                string path = localFiles.GetPathForFile(operationNode.GetNodeId());

                using (FileStream stream = BuildFileStream.Build(
                    path, FileMode.Open, FileAccess.Read))
                {
                    using (StreamReader reader = new StreamReader(stream))
                    {
                        string operationTypeStr = reader.ReadToEnd();

                        // Parsing is case-sensitive, so text that does not match a member name
                        // throws and ends in the catch below.
                        return (LockingOperationType)System.Enum.Parse(
                            typeof(LockingOperationType),
                            operationTypeStr,
                            ignoreCase: false);
                    }
                }
            }
            catch
            {
                // Any exception along the way is treated as no locking operation rather than
                // passed on.
                return LockingOperationType.None;
            }
        }
    }
}
