/*
 * Pairs a request for a dynamic file, meaning a target node id and the highest version the
 * requester supports, with the node built for it and a reference count. It also supplies an
 * equality comparer so that requests can be used as dictionary keys.
 */
using System.Collections.Generic;
using VcsTray.Vfs.Writable.Tree;

namespace VcsTray.Vfs.Writable.Dynamic
{
    /// <summary>
    /// A DynamicVersionedFile is a combination of a DynamicVersionedFileRequest and a Node
    /// </summary>
    internal class DynamicVersionedFile
    {
        internal readonly DynamicVersionedFileRequest Request;
        internal readonly Node Node;
        /// <summary>
        /// A public, mutable counter. Callers raise and lower it themselves.
        /// </summary>
        internal int CountReferences = 0;

        internal DynamicVersionedFile(
            DynamicVersionedFileRequest request,
            Node hashNode)
        {
            Request = request;
            Node = hashNode;
        }
    }

    /// <summary>
    /// A DynamicVersionedFileRequest is a request from the client to the server for a Node/file
    /// </summary>
    internal readonly struct DynamicVersionedFileRequest
    {
        internal readonly ulong TargetNodeId;
        internal readonly byte MaxClientSupportedVersion;

        internal DynamicVersionedFileRequest(
            ulong targetNodeId,
            byte maxClientSupportedVersion)
        {
            TargetNodeId = targetNodeId;
            MaxClientSupportedVersion = maxClientSupportedVersion;
        }
    }

    internal class DynamicVersionedFileRequestEqualityComparer
        : IEqualityComparer<DynamicVersionedFileRequest>
    {
        public bool Equals(DynamicVersionedFileRequest x, DynamicVersionedFileRequest y)
        {
            // Two requests are equal only when both the target id and the version match.
            if (x.TargetNodeId != y.TargetNodeId)
                return false;

            return x.MaxClientSupportedVersion == y.MaxClientSupportedVersion;
        }

        public int GetHashCode(DynamicVersionedFileRequest obj)
        {
            // The hash uses only the target id. This stays consistent with Equals, and requests
            // for one target with different versions share a bucket.
            return obj.TargetNodeId.GetHashCode();
        }

        /// <summary>
        /// A shared instance. The comparer holds no state.
        /// </summary>
        internal static readonly DynamicVersionedFileRequestEqualityComparer Default = new();
    }
}
