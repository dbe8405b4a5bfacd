using System;
using System.Collections;
using System.Collections.Generic;

namespace Codice.CM.Client.Differences
{
    /// <summary>
    /// One half of a search run from both ends. Each level D holds D+1 nodes, one on every second
    /// diagonal from -D to +D, shifted by mDiagonalDisplacement. A diagonal is BaseIndex -
    /// CompareIndex.
    /// </summary>
    internal abstract class DiffTreeBase
    {
        #region Operations

        /// <summary>
        /// Frees passage to the tree to save the root node of the differences tree
        /// </summary>
        /// <param name="root">The root node</param>
        protected internal abstract void SaveRoot(DifferenceTreeNode root);

        /// <summary>
        /// Gets a node located in the passed diagonal with the last level nodes
        /// </summary>
        /// <param name="diagonal">The diagonal where the required node is located</param>
        /// <returns>The required node</returns>
        protected internal abstract DifferenceTreeNode GetLastLevelNode(int diagonal);

        /// <summary>
        /// Gets from the last level the node located at a certain position in the internal structure
        /// </summary>
        /// <param name="index">The position in the internal structure</param>
        /// <returns>The required node</returns>
        protected internal abstract DifferenceTreeNode GetLastLevelNodeByIndex(int index);

        /// <summary>
        /// Gets the number of the tree last level
        /// </summary>
        /// <returns>The number of the levels</returns>
        protected internal abstract int GetLastLevel();

        /// <summary>
        /// Checks if the last level in the tree is empty
        /// </summary>
        protected internal abstract bool IsLastLevelEmpty();

        /// <summary>
        /// Creates a new list of nodes for a level with a determined level
        /// </summary>
        /// <param name="level">The level required</param>
        /// <returns>The list of nodes</returns>
        protected internal abstract IList CreateLevelNodesList(int level);

        /// <summary>
        /// It Calculates the node for a level from the last level nodes of the differences tree
        /// </summary>
        /// <param name="kMinusNode">Node circunscribed to the diagonal immediately inferior to the diagonal where
        /// optimice will be searched</param>
        /// <param name="kPlusNode">Node circunscribed to the diagonal immediately superior to the diagonal where
        /// optimice will be searched</param>
        /// <param name="diagonal">Diagonal where the optimice will be searched</param>
        /// <param name="index">Position where the calculated node should be saved in the temporal list</param>
        /// <param name="levelNodes">Temporary list where the nodes of the level searched will be saved</param>
        protected internal abstract void CalculateNodeForDiagonal(DifferenceTreeNode kMinusNode,
                                                                  DifferenceTreeNode kPlusNode,
                                                                  int diagonal, int index, IList levelNodes);

        /// <summary>
        /// Frees the passage to the tree to save the node list of a differences tree level
        /// </summary>
        /// <param name="level">The new level added to the tree</param>
        /// <param name="levelNodes">The node list with the nodes of the new level</param>
        protected internal abstract void SaveLevelNodeList(int level, IList levelNodes);

        /// <summary>
        /// Gets the sheet where is in the tree
        /// </summary>
        /// <returns>The solution node</returns>
        protected internal abstract DifferenceTreeNode GetSolutionSheet();

        /// <summary>
        /// Frees the passage to the solution sheet including it in the differences tree 
        /// </summary>
        /// <param name="diagonal">The diagonal wher the solution node is located</param>
        protected internal abstract void SaveSolutionSheet(int diagonal);

        # endregion

        # region Properties

        /// <summary>
        /// Gets the displacement of the diagonals starting from 0 of the differences tree
        /// </summary>
        internal int DiagonalDisplacement
        {
            get { return mDiagonalDisplacement; }
        }

        /// <summary>
        /// Gets the solution node in the tree
        /// </summary>
        internal DifferenceTreeNode SolutionSheet
        {
            get { return GetSolutionSheet(); }
        }

        # endregion

        #region Builder

        protected internal DiffTreeBase(int startBaseIndex, int startCompareIndex, bool directSense,
                                        IDiffComparable baseFile, IDiffComparable compareFile)
        {
            if (baseFile == null)
            {
                throw new Exception(DifferencesLocalization.GetString(DifferencesLocalization.Name.NullBaseFile));
            }
            if (compareFile == null)
            {
                throw new Exception(
                    DifferencesLocalization.GetString(DifferencesLocalization.Name.NullCompareFile));
            }

            mBaseFile = baseFile;
            mCompareFile = compareFile;

            // The forward tree starts before the first element and moves up; the reverse tree
            // starts at the last element and moves down. Both first slide along the common run of
            // equal elements.
            if (directSense)
            {
                mSense = 1;
                SearchLcsDirect(ref startBaseIndex, ref startCompareIndex);
            }
            else
            {
                mSense = -1;
                SearchLcsReverse(ref startBaseIndex, ref startCompareIndex);
            }

            // The root's diagonal becomes diagonal 0 for this tree, so the index math in GetIndex
            // is relative to it.
            mDiagonalDisplacement = startBaseIndex - startCompareIndex;

            DifferenceTreeNode treeRoot = new DifferenceTreeNode(startBaseIndex, startCompareIndex);
            bool bIsSolutionSheet;
            // If the common run already reaches the far corner, the root itself is the solution.
            IsValidNode(treeRoot, out bIsSolutionSheet);

            SaveRoot(treeRoot);

            if (bIsSolutionSheet)
                SaveSolutionSheet(mDiagonalDisplacement);
        }

        #endregion

        #region Operations

        /// <summary>
        /// Gets the position of a diagonal in the structure, that will be different for every kind of tree
        /// </summary>
        /// <param name="level">Level of diagram</param>
        /// <param name="diagonal">Diagram</param>
        /// <returns>The position of the diagonal</returns>
        protected internal int GetIndex(int level, int diagonal)
        {
            // Diagonals at level L are -L, -L+2, ..., L, so they map to slots 0..L. Example: at
            // level 2 with displacement 0, diagonal 0 maps to slot 1, and diagonal 3 gives -1.
            diagonal -= mDiagonalDisplacement;
            if (diagonal < -level || diagonal > level)
            {
                return -1;
            }
            return (diagonal + level) / 2;
        }

        /// <summary>
        /// Gets the minor diagonal in the tree
        /// </summary>
        /// <returns>The diagonal</returns>
        protected internal int GetMinDiagonal()
        {
            return (-GetLastLevel()) + mDiagonalDisplacement;
        }

        /// <summary>
        /// Gets the major diagonal in the tree
        /// </summary>
        /// <returns>The diagonal</returns>
        protected internal int GetMaxDiagonal()
        {
            return GetLastLevel() + mDiagonalDisplacement;
        }

        /// <summary>
        /// Adds a new level of nodes to the differences tree
        /// </summary>
        /// <param name="D">The new peak of the tree</param>
        internal void AddLevel(int D)
        {
            IList levelNodes = CreateLevelNodesList(D);
            DifferenceTreeNode kMinusNode = DifferenceTreeNode.Empty;
            DifferenceTreeNode kPlusNode = GetLastLevelNodeByIndex(0);
            int diagonal = -D + mDiagonalDisplacement;

            CalculateNodeForDiagonal(kMinusNode, kPlusNode, diagonal, 0, levelNodes);

            // The last-level nodes sit one slot apart here, and the diagonal steps by 2 per slot.
            for (int i = 1; i < D; i++)
            {
                kMinusNode = kPlusNode;
                kPlusNode = GetLastLevelNodeByIndex(i);
                diagonal += 2;
                CalculateNodeForDiagonal(kMinusNode, kPlusNode, diagonal, i, levelNodes);
            }

            kMinusNode = kPlusNode;
            kPlusNode = DifferenceTreeNode.Empty;

            CalculateNodeForDiagonal(kMinusNode, kPlusNode, diagonal + 2, D, levelNodes);

            SaveLevelNodeList(D, levelNodes);
        }

        /// <summary>
        /// Check if the node is located in the path of the K+ that defines optimice paths, in the level immediately inferior
        /// </summary>
        /// <param name="kMinusNode">Node located in the left of the diagonal immediately inferior to the diagonal where optimice will be searched</param>
        /// <param name="kPlusNode">Node located in the top of the diagonal immediately superior to the diagonal where optimice will be searched</param>
        /// <returns>true if the path followed by the K+ path is the most advanced</returns>
        protected internal bool IsPlusPathTheMoreAvanced(DifferenceTreeNode kMinusNode, DifferenceTreeNode kPlusNode)
        {
            if (kPlusNode.IsEmpty)
            {
                return false;
            }

            if (kMinusNode.IsEmpty)
            {
                return true;
            }

            if (mSense == 1)
            {
                if (kMinusNode.BaseIndex < kPlusNode.BaseIndex)
                {
                    return true;
                }
            }
            else
            {
                if (kMinusNode.BaseIndex >= kPlusNode.BaseIndex)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Checks if the node row and column belong to limits of the files
        /// </summary>
        /// <param name="node">Node to check</param>
        /// <param name="bIsSolutionSheet">TRUE if the node is the solution sheet</param>
        /// <returns>TRUE if the node row and column belong to the limits in a file, FALSE otherwise</returns>
        protected internal bool IsValidNode(DifferenceTreeNode node, out bool bIsSolutionSheet)
        {
            bIsSolutionSheet = false;
            if (mSense == 1)
            {
                if (node.CompareIndex >= mCompareFile.NumElements || node.BaseIndex >= mBaseFile.NumElements)
                {
                    return false;
                }
                if (node.CompareIndex == mCompareFile.NumElements - 1 && node.BaseIndex == mBaseFile.NumElements - 1)
                {
                    bIsSolutionSheet = true;
                }
            }
            else
            {
                if (node.CompareIndex < -1 || node.BaseIndex < -1)
                {
                    return false;
                }
                if (node.CompareIndex == -1 && node.BaseIndex == -1)
                {
                    bIsSolutionSheet = true;
                }
            }
            return true;
        }

        protected internal void SearchLcs(ref int baseIndex, ref int compareIndex)
        {
            if (mSense == 1)
            {
                SearchLcsDirect(ref baseIndex, ref compareIndex);
            }
            else
            {
                SearchLcsReverse(ref baseIndex, ref compareIndex);
            }
        }

        /// <summary>
        /// Moves forward while the next pair of elements is equal, stopping at the end of either
        /// file. It leaves the indices on the last matched pair.
        /// </summary>
        private void SearchLcsDirect(ref int baseIndex, ref int compareIndex)
        {
            bool lcs = true;
            do
            {
                if (baseIndex + 1 >= mBaseFile.NumElements ||
                    compareIndex + 1 >= mCompareFile.NumElements)
                {
                    break;
                }
                if (mBaseFile.GetElement(baseIndex + mSense).Equals(
                    mCompareFile.GetElement(compareIndex + mSense)))
                {
                    baseIndex += 1;
                    compareIndex += 1;
                }
                else
                {
                    lcs = false;
                }
            } while (lcs);
        }

        /// <summary>
        /// Unlike the direct search, this one compares the current pair, not the next. A reverse
        /// node means "elements at or before these indices are still unmatched".
        /// </summary>
        private void SearchLcsReverse(ref int baseIndex, ref int compareIndex)
        {
            bool lcs = true;
            do
            {
                if (baseIndex < 0 ||
                    compareIndex < 0)
                {
                    break;
                }
                if (mBaseFile.GetElement(baseIndex).Equals(
                    mCompareFile.GetElement(compareIndex)))
                {
                    baseIndex -= 1;
                    compareIndex -= 1;
                }
                else
                {
                    lcs = false;
                }
            } while (lcs);
        }

        /// <summary>
        /// Checks if there is coincidence
        /// </summary>
        /// <param name="tree">Tree to check</param>
        /// <returns>TRUE if a coincidence was found, FALSE otherwise</returns>
        internal bool SearchCoincidence(DiffTreeBase tree)
        {
            if (IsLastLevelEmpty() || tree.IsLastLevelEmpty())
            {
                return false;
            }

            if (!AreDiagonalsOverlaped(tree))
            {
                return false;
            }

            int lastLevel = GetLastLevel();

            int diagonal = GetMinDiagonal();

            // GetMinDiagonal already includes the displacement, so the diagonal passed to the
            // other tree is absolute.
            for (int i = 0; i <= lastLevel; i++)
            {
                DifferenceTreeNode dNode = tree.GetLastLevelNode(diagonal);
                diagonal += 2;

                if (dNode.IsEmpty)
                {
                    continue;
                }

                DifferenceTreeNode node = GetLastLevelNodeByIndex(i);
                if (node.IsEmpty)
                {
                    continue;
                }

                if (PathOverlaps(node, dNode))
                {
                    // The diagonal has already been advanced past the one just checked, so 2 is
                    // taken back off.
                    SaveSolutionSheet(diagonal - 2);
                    tree.SaveSolutionSheet(diagonal - 2);
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Checks if the diagonals for both trees are overlaped. It is necesary to check if
        /// there is coincidence.
        /// </summary>
        /// <param name="tree">Tree to compare</param>
        /// <returns>true if trees are overlaped, false otherwise</returns>
        protected internal bool AreDiagonalsOverlaped(DiffTreeBase tree)
        {
            int maxDiagonal = GetMaxDiagonal();
            int minDiagonalT = tree.GetMinDiagonal();

            if (maxDiagonal < minDiagonalT)
                return false;

            int minDiagonal = GetMinDiagonal();
            int maxDiagonalT = tree.GetMaxDiagonal();

            if (minDiagonal > maxDiagonalT)
                return false;

            return true;
        }

        /// <summary>
        /// Checks if nodes overlaps in their paths
        /// </summary>
        /// <param name="node">Node</param>
        /// <param name="compareNode">Node to compare</param>
        /// <returns>TRUE if nodes overlaps, FALSE otherwise</returns>
        private bool PathOverlaps(DifferenceTreeNode node, DifferenceTreeNode compareNode)
        {
            // A forward node meets a reverse node on the same diagonal once it reaches or passes
            // the reverse node's base index. The check for a reverse tree is the mirror image.
            if (mSense == 1)
            {
                if (node.BaseIndex >= compareNode.BaseIndex)
                {
                    return true;
                }
            }
            else
            {
                if (node.BaseIndex <= compareNode.BaseIndex)
                {
                    return true;
                }
            }
            return false;
        }

        #endregion

        #region Attributes

        protected internal sbyte mSense;

        protected internal int mDiagonalDisplacement;

        protected internal IDiffComparable mBaseFile;

        protected internal IDiffComparable mCompareFile;

        #endregion
    }

    #region DistanceTree

    /// <summary>
    /// Keeps only the last level, so memory stays O(D). It can find where the paths meet, but it
    /// cannot trace the path back.
    /// </summary>
    internal class DistanceTree : DiffTreeBase
    {
        internal DistanceTree(int startBaseIndex, int startCompareIndex, bool directSense,
                                        IDiffComparable baseFile, IDiffComparable compareFile) :
            base(startBaseIndex, startCompareIndex, directSense, baseFile, compareFile)
        {
        }

        #region Attributes

        DifferenceTreeNode mSolutionSheet = DifferenceTreeNode.Empty;

        /// <summary>
        /// Array with the nodes of the last tree level
        /// </summary>
        DifferenceTreeNode[] mLastLevelNodes;

        /// <summary>
        /// Last tree level number
        /// </summary>
        int mLevel = 0;

        #endregion

        #region DiffTreeBase overrides

        /// <summary>
        /// Creates a new array of nodes for a level with a determined peak
        /// </summary>
        /// <param name="level">The peak required</param>
        /// <returns>The nodes array</returns>
        protected internal override IList CreateLevelNodesList(int level)
        {
            // Level D holds D+1 nodes.
            return new DifferenceTreeNode[level + 1];
        }

        /// <summary>
        /// Gets the peak of the tree
        /// </summary>
        /// <returns>The peak</returns>
        protected internal override int GetLastLevel()
        {
            return mLevel;
        }

        /// <summary>
        /// Gets the node in the last diagonal with the last level nodes of the tree
        /// </summary>
        /// <param name="diagonal">The real diagonal of the required node</param>
        /// <returns>The required node</returns>
        protected internal override DifferenceTreeNode GetLastLevelNode(int diagonal)
        {
            int index = GetIndex(mLevel, diagonal);
            if (index == -1)
                return DifferenceTreeNode.Empty;
            return mLastLevelNodes[index];
        }

        /// <summary>
        /// Gets the node in the las level of tree of a certain position
        /// </summary>
        /// <param name="index">The position of the node</param>
        /// <returns>The required node</returns>
        protected internal override DifferenceTreeNode GetLastLevelNodeByIndex(int index)
        {
            return mLastLevelNodes[index];
        }

        /// <summary>
        /// Gets the sheet where is in the tree
        /// </summary>
        /// <returns>The solution node</returns>
        protected internal override DifferenceTreeNode GetSolutionSheet()
        {
            return mSolutionSheet;
        }

        /// <summary>
        /// Checks if the last level in the tree is empty
        /// </summary>
        protected internal override bool IsLastLevelEmpty()
        {
            return (mLastLevelNodes == null) || (mLastLevelNodes.Length == 0);
        }

        /// <summary>
        /// Frees the passage to the solution sheet including it in the differences tree
        /// </summary>
        /// <param name="diagonal">The diagonal wher the solution node is located</param>
        protected internal override void SaveSolutionSheet(int diagonal)
        {
            // Must be called while the last level is the one holding that diagonal; outside the
            // range it stores Empty.
            mSolutionSheet = GetLastLevelNode(diagonal);
        }

        /// <summary>
        /// Frees the passage to the tree to save the node list of a differences tree level
        /// </summary>
        /// <param name="level">The new peak of the tree</param>
        /// <param name="levelNodes">The node list with the nodes of the new level</param>
        protected internal override void SaveLevelNodeList(int level, IList levelNodes)
        {
            mLevel = level;
            mLastLevelNodes = (DifferenceTreeNode[])levelNodes;
        }

        /// <summary>
        /// Frees passage to the tree to save the root node of the differences tree
        /// </summary>
        /// <param name="root">The root node</param>
        protected internal override void SaveRoot(DifferenceTreeNode root)
        {
            mLevel = 0;
            mLastLevelNodes = new DifferenceTreeNode[] { root };
        }

        /// <summary>
        /// It Calculates the node for a level from the last level nodes of the differences tree
        /// </summary>
        /// <param name="kMinusNode">Node circunscribed to the diagonal immediately inferior to the diagonal where optimice will be searched</param>
        /// <param name="kPlusNode">Node circunscribed to the diagonal immediately superior to the diagonal where optimice will be searched</param>
        /// <param name="diagonal">Diagonal where the optimice will be searched</param>
        /// <param name="index">Position where the calculated node should be saved in the temporal list</param>
        /// <param name="levelNodes">Temporary list where the nodes of the level searched will be saved</param>
        protected internal override void CalculateNodeForDiagonal(DifferenceTreeNode kMinusNode,
                                                                  DifferenceTreeNode kPlusNode,
                                                                  int diagonal, int index, IList levelNodes)
        {
            levelNodes[index] = GetNodeForDiagonal(kMinusNode, kPlusNode, diagonal);
        }

        /// <summary>
        /// Return the node with the optimice path
        /// </summary>
        /// <param name="kMinusNode">Node located in the left of the diagonal immediately inferior to the diagonal where optimice will be searched</param>
        /// <param name="kPlusNode">Node located in the top of the diagonal immediately superior to the diagonal where optimice will be searched</param>
        /// <param name="diagonal">Diagonal where is the node</param>
        /// <returns>node</returns>
        private DifferenceTreeNode GetNodeForDiagonal(DifferenceTreeNode kMinusNode, DifferenceTreeNode kPlusNode,
                                                          int diagonal)
        {
            // Neither neighbour was reachable, so this diagonal stays empty at this level.
            if (kMinusNode.IsEmpty && kPlusNode.IsEmpty)
            {
                return DifferenceTreeNode.Empty;
            }

            int baseIndex;
            if (IsPlusPathTheMoreAvanced(kMinusNode, kPlusNode))
            {
                baseIndex = kPlusNode.BaseIndex;
                // A forward step from K+ keeps the base index (a compare element is inserted). A
                // reverse step moves the base back by one. K- is the opposite: forward moves the
                // base up, reverse keeps it.
                if (mSense == -1)
                {
                    baseIndex--;
                }
            }
            else
            {
                baseIndex = kMinusNode.BaseIndex;
                if (mSense == 1)
                {
                    baseIndex++;
                }
            }

            // The compare index follows from the diagonal: compare = base - diagonal.
            int compareIndex = baseIndex - diagonal;
            SearchLcs(ref baseIndex, ref compareIndex);

            DifferenceTreeNode node = new DifferenceTreeNode(baseIndex, compareIndex);
            bool bIsSolutionSheet;
            // Nodes that run outside the files are dropped as Empty, and that diagonal dies at
            // this level.
            if (!IsValidNode(node, out bIsSolutionSheet))
            {
                return DifferenceTreeNode.Empty;
            }

            if (bIsSolutionSheet)
                mSolutionSheet = node;

            return node;
        }

        #endregion
    }
    #endregion
    #region DifferenceTree

    /// <summary>
    /// Keeps every level along with parent slot indexes, so the edit path can be rebuilt from the
    /// solution node back to the root.
    /// </summary>
    internal class DifferenceTree : DiffTreeBase
    {
        internal DifferenceTree(int startBaseIndex, int startCompareIndex, bool directSense,
                                        IDiffComparable baseFile, IDiffComparable compareFile) :
            base(startBaseIndex, startCompareIndex, directSense, baseFile, compareFile)
        {
        }
        #region Attributes

        DifferenceTreeNodeWithParent mSolutionSheet = DifferenceTreeNodeWithParent.Empty;

        /// <summary>
        /// Nodes list with the levels of the differences tree
        /// </summary>
        List<List<DifferenceTreeNodeWithParent>> mLevelNodes =
            new List<List<DifferenceTreeNodeWithParent>>();

        /// <summary>
        /// Array with the nodes of the last tree level
        /// </summary>
        DifferenceTreeNodeWithParent[] mLastLevelNodes;

        #endregion

        #region DiffTreeBase overrides

        /// <summary>
        /// Creates a new list of nodes for a level with a determined level
        /// </summary>
        /// <param name="level">The level required</param>
        /// <returns>The list of nodes</returns>
        protected internal override IList CreateLevelNodesList(int level)
        {
            return new DifferenceTreeNodeWithParent[level + 1];
        }

        /// <summary>
        /// Gets the number of the tree last level
        /// </summary>
        /// <returns>The number of the levels</returns>
        protected internal override int GetLastLevel()
        {
            // mLevelNodes holds all the older levels. Their count equals the current level number,
            // because the root level is never pushed until the first AddLevel.
            return mLevelNodes.Count;
        }

        /// <summary>
        /// Gets a node located in the passed diagonal with the last level nodes
        /// </summary>
        /// <param name="diagonal">The diagonal where the required node is located</param>
        /// <returns>The required node</returns>
        protected internal override DifferenceTreeNode GetLastLevelNode(int diagonal)
        {
            int index = GetIndex(GetLastLevel(), diagonal);
            if (index == -1)
                return DifferenceTreeNode.Empty;
            return GetLastLevelNodeByIndex(index);
        }

        /// <summary>
        /// Gets from the last level the node located at a certain position in the internal structure
        /// </summary>
        /// <param name="index">The position in the internal structure</param>
        /// <returns>The required node</returns>
        protected internal override DifferenceTreeNode GetLastLevelNodeByIndex(int index)
        {
            return mLastLevelNodes[index].Node;
        }

        /// <summary>
        /// Gets the sheet where is in the tree
        /// </summary>
        /// <returns>The solution node</returns>
        protected internal override DifferenceTreeNode GetSolutionSheet()
        {
            if (mSolutionSheet.IsEmpty)
                return DifferenceTreeNode.Empty;
            return mSolutionSheet.Node;
        }

        /// <summary>
        /// Checks if the last level in the tree is empty
        /// </summary>
        protected internal override bool IsLastLevelEmpty()
        {
            return (mLastLevelNodes == null) || (mLastLevelNodes.Length == 0);
        }

        /// <summary>
        /// Frees the passage to the tree to save the node list of a differences tree level
        /// </summary>
        /// <param name="level">The new level added to the tree</param>
        /// <param name="levelNodes">The node list with the nodes of the new level</param>
        protected internal override void SaveLevelNodeList(int level, IList levelNodes)
        {
            // The old last level is archived before being replaced, so mLevelNodes[L-1] holds
            // level L-1 while level L is current.
            mLevelNodes.Add(new List<DifferenceTreeNodeWithParent>(mLastLevelNodes));
            mLastLevelNodes = new DifferenceTreeNodeWithParent[levelNodes.Count];
            levelNodes.CopyTo(mLastLevelNodes, 0);
        }

        /// <summary>
        /// Frees passage to the tree to save the root node of the differences tree
        /// </summary>
        /// <param name="root">The root node</param>
        protected internal override void SaveRoot(DifferenceTreeNode root)
        {
            DifferenceTreeNodeWithParent treeRoot = new DifferenceTreeNodeWithParent(root);
            mLastLevelNodes = new DifferenceTreeNodeWithParent[] { treeRoot };
        }

        /// <summary>
        /// Frees the passage to the solution sheet including it in the differences tree
        /// </summary>
        /// <param name="diagonal">The diagonal wher the solution node is located</param>
        protected internal override void SaveSolutionSheet(int diagonal)
        {
            int index = GetIndex(GetLastLevel(), diagonal);
            if (index == -1)
                return;
            mSolutionSheet = mLastLevelNodes[index];
        }

        /// <summary>
        /// Calculates the node for a level from the last level nodes of the differences tree
        /// </summary>
        /// <param name="kMinusNode">Node circunscribed to the diagonal immediately inferior to the diagonal where optimice will be searched</param>
        /// <param name="kPlusNode">Node circunscribed to the diagonal immediately superior to the diagonal where optimice will be searched</param>
        /// <param name="diagonal">Diagonal where the optimice will be searched</param>
        /// <param name="index">Position where the calculated node should be saved in the temporal list</param>
        /// <param name="levelNodes">Temporary list where the nodes of the level searched will be saved</param>
        protected internal override void CalculateNodeForDiagonal(DifferenceTreeNode kMinusNode,
                                                                  DifferenceTreeNode kPlusNode,
                                                                  int diagonal, int index, IList levelNodes)
        {
            levelNodes[index] = GetNodeForDiagonal(kMinusNode, kPlusNode, diagonal, index);
        }

        /// <summary>
        /// Return the node with the optimice path
        /// </summary>
        /// <param name="kMinusNode">Node located in the left of the diagonal immediately inferior to the diagonal where optimice will be searched</param>
        /// <param name="kPlusNode">Node located in the top of the diagonal immediately superior to the diagonal where optimice will be searched</param>
        /// <param name="diagonal">Diagonal where is the node</param>
        /// <param name="index">Position where the calculated node should be saved in the temporal list</param>
        /// <returns>node</returns>
        private DifferenceTreeNodeWithParent GetNodeForDiagonal(DifferenceTreeNode kMinusNode,
                                       DifferenceTreeNode kPlusNode, int diagonal, int index)
        {
            if (kMinusNode.IsEmpty && kPlusNode.IsEmpty)
            {
                return DifferenceTreeNodeWithParent.Empty;
            }

            int baseIndex, parentIndex;
            if (IsPlusPathTheMoreAvanced(kMinusNode, kPlusNode))
            {
                baseIndex = kPlusNode.BaseIndex;
                if (mSense == -1)
                {
                    baseIndex--;
                }
                // The K+ neighbour sits at the same slot in the previous level, and the K-
                // neighbour one slot lower. This is what lets GetParent index the archived level
                // directly.
                parentIndex = index;
            }
            else
            {
                baseIndex = kMinusNode.BaseIndex;
                if (mSense == 1)
                {
                    baseIndex++;
                }
                parentIndex = index - 1;
            }

            int compareIndex = baseIndex - diagonal;
            SearchLcs(ref baseIndex, ref compareIndex);

            // The parent slot is stored as a ushort, so a level wider than 65535 slots would wrap.
            // UInt16.MaxValue is reserved to mean the root or Empty.
            DifferenceTreeNodeWithParent node = new DifferenceTreeNodeWithParent(
                (ushort)parentIndex, baseIndex, compareIndex);
            bool bIsSolutionSheet;
            if (!IsValidNode(node.Node, out bIsSolutionSheet))
            {
                return DifferenceTreeNodeWithParent.Empty;
            }

            if (bIsSolutionSheet)
                mSolutionSheet = node;

            return node;
        }

        /// <summary>
        /// Gets the list of differences through the sheet solution in the tree
        /// </summary>
        internal DiffCollection ObtainDifferences()
        {
            if (mSolutionSheet.IsEmpty)
            {
                throw new Exception(DifferencesLocalization.GetString(
                    DifferencesLocalization.Name.DiffNotSolutionFound));
            }
            DifferenceTreeNodeWithParent node = mSolutionSheet;
            DiffCollection differences = new DiffCollection();
            int nodeLevel = GetLastLevel();
            while (!node.IsRoot)
            {
                DifferenceTreeNodeWithParent parentNode = GetParent(nodeLevel, node);
                // A missing parent means the tree is broken, and this is reported as having no
                // solution.
                if (parentNode.IsEmpty)
                    throw new Exception(
                        DifferencesLocalization.GetString(
                        DifferencesLocalization.Name.DiffNotSolutionFound));

                if (IsAddDifference(parentNode, node))
                {
                    InsertAddDifference(parentNode, ref differences);
                }
                else
                {
                    InsertRemoveDifference(parentNode, ref differences);
                }
                nodeLevel--;
                node = parentNode;
            }

            if (mSense == 1)
            {
                differences.InvertedOrder();
            }
            return differences;
        }

        private DifferenceTreeNodeWithParent GetParent(int nodeLevel,
                                                       DifferenceTreeNodeWithParent node)
        {
            // nodeLevel 0 passes this check, and then nodeLevel - 1 indexes -1. The walk stops at
            // the root before that can happen.
            if (nodeLevel < 0 || nodeLevel > mLevelNodes.Count)
                return DifferenceTreeNodeWithParent.Empty;
            List<DifferenceTreeNodeWithParent> previousLevel = mLevelNodes[nodeLevel - 1];
            return previousLevel[node.ParentIndex];
        }

        /// <summary>
        /// A step to diagonal+1 means the base moved ahead alone, which is a deletion. Any other
        /// step is an insertion. Diagonals here are raw base - compare values, so in reverse sense
        /// a step to diagonal+1 means the compare moved back alone, which is an insertion.
        /// </summary>
        private bool IsAddDifference(DifferenceTreeNodeWithParent parentNode,
                                     DifferenceTreeNodeWithParent currentNode)
        {
            int parentDiagonal = parentNode.BaseIndex - parentNode.CompareIndex;
            int currentDiagonal = currentNode.BaseIndex - currentNode.CompareIndex;
            if (currentDiagonal == parentDiagonal + 1)
            {
                return mSense == -1;
            }
            return mSense == 1;
        }

        private void InsertAddDifference(DifferenceTreeNodeWithParent parentNode,
                                          ref DiffCollection differences)
        {
            // Forward parents point at the last matched pair, so the new element is at index +1.
            // Reverse parents point at the unmatched element itself. Both emit positions as
            // one-based line numbers.
            if (mSense == 1)
            {
                differences.Add(new ItemDiff(parentNode.BaseIndex + 1,
                                             parentNode.CompareIndex + 2,
                                             mCompareFile.GetElement(parentNode.CompareIndex + 1)));
            }
            else
            {
                differences.Add(new ItemDiff(parentNode.BaseIndex + 1, parentNode.CompareIndex + 1,
                                             mCompareFile.GetElement(parentNode.CompareIndex)));
            }
        }

        private void InsertRemoveDifference(DifferenceTreeNodeWithParent parentNode,
                                             ref DiffCollection differences)
        {
            // Same offset rule as insertions: forward uses index+1 (one-based +2), reverse uses
            // the index itself (one-based +1).
            if (mSense == 1)
            {
                differences.Add(new ItemDiff(parentNode.BaseIndex + 2,
                                             mBaseFile.GetElement(parentNode.BaseIndex + 1)));
            }
            else
            {
                differences.Add(new ItemDiff(parentNode.BaseIndex + 1,
                                             mBaseFile.GetElement(parentNode.BaseIndex)));
            }
        }

        #endregion
    }
    #endregion
}
