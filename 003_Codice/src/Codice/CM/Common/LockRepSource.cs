/*
 * Groups lock items with their branch and workspace name. The extended form adds a workspace GUID
 * and holds extended items.
 */
using System;

namespace Codice.CM.Common
{
	[Serializable]
	public class LockRepSource
	{
		public long BranchId;
        public string WorkspaceName;
        public LockRepItem[] LockItems;
	}

	[Serializable]
	public class ExtendedLockRepSource
	{
		public long BranchId;
        public string WorkspaceName;
        public Guid WorkspaceGuid;
        public ExtendedLockRepItem[] LockItems;
	}
}
