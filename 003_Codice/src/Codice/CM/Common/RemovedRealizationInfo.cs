/*
 * Records for an item removed from a directory revision, and for an item moved between two
 * directory revisions and paths.
 */
using System;

namespace Codice.CM.Common
{
	[Serializable]
	public class RemovedRealizationInfo : RepObjectInfo
	{
		public long ItemId;
		public RevisionInfo DirRev;
		public string CmPath;
	}
    
	[Serializable]
	public class MoveRealizationInfo : RepObjectInfo
	{
        public long ItemId;
        public RevisionInfo SrcDirRev;
        public string SrcCmPath;
		public RevisionInfo DstDirRev;
		public string DstCmPath;
	}
}
