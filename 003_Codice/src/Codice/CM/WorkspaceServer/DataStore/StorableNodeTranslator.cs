/*
 * Encodes a node's type in its stored name by prefixing the xlink constants, and recovers the type
 * and bare name from it; GetStorableName is undone by GetNodeTypeFromName plus GetCleanName for
 * the same type. Node types can also be read from workspace tree nodes or changed tree nodes
 * through their xlink's Writable flag.
 */
using Codice.Client.Commands.Tree;
using Codice.Client.Commands.WkTree;
using Codice.Client.Commands.Xlinks;
using Codice.CM.Common;
using Codice.CM.WorkspaceServer;
using Codice.LogWrapper;
using System;
using Codice.CM.Common.Merge;

namespace Codice.CM.WorkspaceServer.DataStore
{
    public static class StorableNodeTranslator
    {
        public static NodeType GetNodeTypeFromName(string name)
        {
            // Prefixes are tested in this order and the first match wins; any other name is
            // Normal.
            if (name.StartsWith(XlinkConstants.READONLY_XLINK))
                return NodeType.ReadonlyXlink;

            if (name.StartsWith(XlinkConstants.WRITABLE_XLINK))
                return NodeType.WritableXlink;

            // Names with this prefix are rejected with NotSupportedException rather than treated
            // as Normal.
            if (name.StartsWith("transformed:"))
                throw new NotSupportedException("Transformer rules are not supported anymore.");

            return NodeType.Normal;
        }

        public static string GetCleanName(string name, NodeType type)
        {
            if (type == NodeType.Normal)
                return name;

            string preffix = GetPreffixFromType(type);
            
            // Strips by length only, without checking that the name really starts with the prefix.
            return name.Substring(preffix.Length);
        }

        public static NodeType GetNodeTypeFromInstanceType(
            WorkspaceTreeNode wkNode)
        {
            if (XlinkWorkspaceTreeNode.IsXlinkWkNode(wkNode))
            {
                ClientXlink xlink = ((XlinkWorkspaceTreeNode)wkNode).Xlink;

                if (xlink.Writable)
                    return NodeType.WritableXlink;

                return NodeType.ReadonlyXlink;
            }

            return NodeType.Normal;
        }

        internal static NodeType GetNodeTypeFromNode(TreeChangedNode node)
        {
            if (node.Xlinked)
                return node.Xlink.Writable ? NodeType.WritableXlink : NodeType.ReadonlyXlink;

            return NodeType.Normal;
        }

        public static string GetStorableName(string name, NodeType type)
        {
            if (type == NodeType.Normal)
                return name;

            string preffix = GetPreffixFromType(type);

            return preffix + name;
        }

        static string GetPreffixFromType(NodeType type)
        {
            switch (type)
            {
                case NodeType.ReadonlyXlink:
                    return XlinkConstants.READONLY_XLINK;
                case NodeType.WritableXlink:
                    return XlinkConstants.WRITABLE_XLINK;
            }
            // Normal and any other type give null; both callers return before reaching here for
            // Normal.
            return null;
        }
    }
}
