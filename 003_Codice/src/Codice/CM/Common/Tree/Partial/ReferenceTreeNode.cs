/*
 * A tree node that carries a revision id and a revision type. Whether it is a directory follows
 * from that type. The static helpers let callers test for this type and read its revision data
 * from a plain TreeNode reference.
 */
using System;

using Codice.CM.Common;
using Codice.CM.Common.Tree;

namespace Codice.CM.Common.Tree.Partial
{
    [Serializable]
    public class ReferenceTreeNode : TreeNode
    {
        public long RevId
        {
            get { return mRevId; }
        }

        public ReferenceTreeNode(
            string name,
            long revId,
            int itemFsProt,
            EnumRevisionType type) : base(name, null, itemFsProt)
        {
            mRevId = revId;
            mType = type;
        }

        /// <summary>
        /// Passes -1 as the item file-system protection to the main constructor.
        /// </summary>
        public ReferenceTreeNode(
            string name,
            long revId,
            EnumRevisionType type) : this(
            name,
            revId,
            -1,
            type)
        {
        }

        public static bool IsReference(TreeNode node)
        {
            return node is ReferenceTreeNode;
        }

        /// <summary>
        /// The node must be a ReferenceTreeNode, which IsReference checks; for any other node the
        /// 'as' cast yields null and the property access throws NullReferenceException.
        /// </summary>
        public static long GetRevisionId(
            TreeNode node)
        {
            return (node as ReferenceTreeNode).RevId;
        }

        public static EnumRevisionType GetRevisionType(
            TreeNode node)
        {
            return (node as ReferenceTreeNode).RevType;
        }

        public override bool IsDirectory()
        {
            return mType == EnumRevisionType.enDirectory;
        }

        public EnumRevisionType RevType
        {
            get { return mType; }
        }

        long mRevId;
        EnumRevisionType mType;
    }
}
