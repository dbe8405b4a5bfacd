/*
 * Two value types describe points in a diff search: DifferenceTreeNode pairs a base index with a
 * compare index, and DifferenceTreeNodeWithParent adds the index of its parent in the previous
 * level. Sentinels mark absent values: int.MinValue in both indices means an empty node, and
 * UInt16.MaxValue as the parent index means no parent.
 */
using System;

namespace Codice.CM.Client.Differences
{
    internal struct DifferenceTreeNodeWithParent
    {
        internal ushort ParentIndex
        {
            get { return mParentIndex; }
        }

        internal int BaseIndex
        {
            get { return mNode.BaseIndex; }
        }

        internal int CompareIndex
        {
            get { return mNode.CompareIndex; }
        }

        internal DifferenceTreeNode Node
        {
            get { return mNode; }
        }

        /// <summary>
        /// Empty needs both sentinels; a sentinel parent with a real node is a root instead, as
        /// IsRoot shows.
        /// </summary>
        internal bool IsEmpty
        {
            get { return (mNode.IsEmpty && 
                mParentIndex == UInt16.MaxValue); }
        }

        internal bool IsRoot
        {
            get { return (mParentIndex == UInt16.MaxValue &&
                !mNode.IsEmpty); }
        }

        internal DifferenceTreeNodeWithParent(ushort parentIndex, int baseIndex, int compareIndex)
        {
            mNode = new DifferenceTreeNode(baseIndex, compareIndex);
            mParentIndex = parentIndex;
        }

        internal DifferenceTreeNodeWithParent(ushort parentIndex, DifferenceTreeNode node)
        {
            mNode = node;
            mParentIndex = parentIndex;
        }

        /// <summary>
        /// Builds a root: the parent index is set to the no-parent sentinel.
        /// </summary>
        internal DifferenceTreeNodeWithParent(DifferenceTreeNode node)
        {
            mNode = node;
            mParentIndex = UInt16.MaxValue;
        }

        internal static readonly DifferenceTreeNodeWithParent Empty =
            new DifferenceTreeNodeWithParent(UInt16.MaxValue, DifferenceTreeNode.Empty);

        ushort mParentIndex;
        DifferenceTreeNode mNode;
    }

    internal struct DifferenceTreeNode
    {
        internal DifferenceTreeNode(int baseIndex, int compareIndex)
        {
            mBaseIndex = baseIndex;
            mCompareIndex = compareIndex;
        }

        internal int BaseIndex
        {
            get { return mBaseIndex; }
        }

        internal int CompareIndex
        {
            get { return mCompareIndex; }
        }

        /// <summary>
        /// The default struct value has both indices 0, so it is not Empty; only the Empty field or
        /// explicit int.MinValue indices are.
        /// </summary>
        internal bool IsEmpty
        {
            get { return (mBaseIndex == int.MinValue && mCompareIndex == int.MinValue); }
        }

        internal static readonly DifferenceTreeNode Empty = new DifferenceTreeNode(int.MinValue, int.MinValue);

        int mBaseIndex;
        int mCompareIndex;
    }
}
