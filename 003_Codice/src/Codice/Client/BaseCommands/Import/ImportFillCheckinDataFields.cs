/*
 * Walks a change tree and fills each node's checkin data, creating it where it is missing. Nodes
 * with children are typed as directories. Leaves take their revision type and, unless it is -1,
 * their protection value.
 */
using System;

using Codice.CM.Common;
using Codice.CM.Common.Tree;
using Codice.Client.Commands.Tree;

namespace Codice.Client.BaseCommands.Import
{
    internal static class ImportFillCheckinDataFields
    {
        internal static void Fill(TreeChangedNode node)
        {
            if (node == null)
                return;

            if (node.CheckinData == null)
                node.CheckinData = new CheckinItemData();

            // Only nodes without children copy their revision type, so an empty directory leaf
            // keeps whatever type its RevInfo has.
            if (!node.HasChildren)
            {
                if (node.RevInfo != null)
                    node.CheckinData.Type = node.RevInfo.Type;

                // -1 means undefined, so any protection already in the node's checkin data is left
                // as it is.
                if (node.ItemFSProtection == UNDEFINED_FSP)
                    return;

                node.CheckinData.ItemFSProtection = node.ItemFSProtection;
                return;
            }

            node.CheckinData.Type = EnumRevisionType.enDirectory;
            foreach (TreeChangedNode childNode in node.Children)
            {
                Fill(childNode);
            }
        }

        const int UNDEFINED_FSP = -1;
    }
}
