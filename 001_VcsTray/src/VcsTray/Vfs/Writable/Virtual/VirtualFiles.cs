/*
 * Maps node ids to their IVirtualFile handlers so that file operations on those nodes can be
 * routed to them. The map has no locking of its own.
 */
using System.Collections.Generic;
using System.IO;

using VcsTray.Vfs.Writable.Tree;

namespace VcsTray.Vfs.Writable.Virtual
{
    internal class VirtualFiles
    {
        /// <summary>
        /// Dictionary.Add throws if the node id is already registered.
        /// </summary>
        internal void Add(ulong nodeId, IVirtualFile virtualFile)
        {
            mVirtualFiles.Add(nodeId, virtualFile);
        }

        internal bool Contains(ulong nodeId)
        {
            return mVirtualFiles.ContainsKey(nodeId);
        }

        internal bool TryGetFile(ulong nodeId, out IVirtualFile virtualFile)
        {
            return mVirtualFiles.TryGetValue(nodeId, out virtualFile);
        }

        /// <summary>
        /// Returns false for a null stream or an unregistered node, and in that case the stream is
        /// not closed here.
        /// </summary>
        internal bool CloseFile(Node node, FileStream stream)
        {
            if (stream == null)
                return false;

            IVirtualFile virtualFile;
            if (!mVirtualFiles.TryGetValue(node.GetNodeId(), out virtualFile))
                return false;

            virtualFile.CloseFile(stream);
            return true;
        }

        readonly Dictionary<ulong, IVirtualFile> mVirtualFiles =
            new Dictionary<ulong, IVirtualFile>();
    }
}
