using System;
using System.Collections;
using System.Text;
using System.Collections.Generic;

namespace Codice.CM.Client.Differences
{
////////////////////////////////////////////////////////////////////////////////

    public class FileDiff
    {
        /// <summary>
        ///    counts the number of insertions and modifications in a section of the diff.
        ///    it will stop immediately in case the number of changes is over a maximum
        /// </summary>
        /// <param name="baseFile">base file</param>
        /// <param name="file">compared file</param>
        /// <param name="maxAllowedChangesPerUnit">max threshold</param>
        /// <returns>number of differences per unit</returns>
        public static double GetChangesPerUnit(
            IDiffComparable baseFile,
            IDiffComparable file,
            double maxAllowedChangesPerUnit)
        {
            if (baseFile == null)
                throw new Exception(DifferencesLocalization.GetString(DifferencesLocalization.Name.NullBaseFile));
            if (file == null)
                throw new Exception(DifferencesLocalization.GetString(DifferencesLocalization.Name.NullCompareFile));
            // A zero or negative threshold makes no comparison at all and reports -1, the same
            // value used for "over the threshold".
            if (maxAllowedChangesPerUnit <= 0)
                return -1;

            // The change budget scales with the base size and rounds up; for 10 base elements at
            // 0.25 it is ceil(2.5) = 3.
            int maxChanges =
                (int)Math.Ceiling((double)baseFile.NumElements * maxAllowedChangesPerUnit);

            int numdifs = GetNumDifferences(baseFile, file, maxChanges);
            // Any negative count means the budget was exceeded or the search gave up, so the
            // caller sees -1 rather than a ratio.
            if (numdifs < 0)
                return -1;

            if (numdifs == 0)
                return 0;

            // Result is differences per base element; 3 differences over 10 elements gives 0.3.
            return (double)numdifs / (double)baseFile.NumElements;
        }

        /// <summary>
        ///     Creates an ArrayList that contains the differences between two
        ///     text files.
        /// </summary>
        /// <param name="baseFile">The path to the base file.</param>
        /// <param name="file">The path to the modified file.</param>
        /// <param name="comparisonMethod">Options required for file comparison.</param>
        /// <returns>
        ///     ArrayList of <see cref="ItemDiff"/> calculated between the files.
        ///     The ArrayList is empty if the files are equals.
        ///     If there are too much differences null is returned.
        /// </returns>
        /// <exception cref="System.Exception">If some parameters are null</exception>
        public static DiffCollection CalculateTextDifferences(
            string baseFile, string file, ComparisonMethodTypes ComparisonMethod, System.Text.Encoding encoding)
        {
            // Both paths must be non-empty before either file is read.
            if (baseFile == null || baseFile == string.Empty ||
                file == null || file == string.Empty)
            {
                throw new Exception(DifferencesLocalization.GetString(
                   DifferencesLocalization.Name.NullFilePath));
            }

            TextFile text_file_base = new TextFile(baseFile,ComparisonMethod, encoding);
            TextFile text_file_compare = new TextFile(file, ComparisonMethod, encoding);

            return CalculateDifferences(text_file_base, text_file_compare);
        }

        /// <summary>
        ///     Creates an ArrayList that contains the differences between two
        ///     comparable files.
        /// </summary>
        /// <param name="baseFile">The base file.</param>
        /// <param name="file">The modified file.</param>
        /// <returns>
        ///     ArrayList of <see cref="ItemDiff"/> calculated between the files.
        ///     The ArrayList is empty if the files are equals.
        ///     If there are too much differences null is returned.
        /// </returns>
        /// <exception cref="System.Exception">If some parameters are null</exception>
        public static DiffCollection CalculateDifferences(
            IDiffComparable baseFile, IDiffComparable file)
        {
            if (baseFile == null)
                throw new Exception(DifferencesLocalization.GetString(DifferencesLocalization.Name.NullBaseFile));
            if (file == null)
                throw new Exception(DifferencesLocalization.GetString(DifferencesLocalization.Name.NullCompareFile));

            // Equal inputs give null, not an empty collection, and callers treat null as "no
            // differences".
            if (file.Equals(baseFile))
                return null;

            //added file
            if (baseFile.NumElements == 0)
                return AllAdded(file);

            //removed file
            if (file.NumElements == 0)
                return AllRemoved(baseFile);

            // Only reached when both sides have at least one element, so the tree search never
            // runs on an empty side.
            return ObtainSolution(baseFile, file);
        }

        /// <summary>
        ///     Creates an ArrayList that contains the differences to
        ///     calculate the final changes (insert/removed/replaced) between two
        ///     text files.
        /// </summary>
        /// <param name="baseFile">The path to the base file.</param>
        /// <param name="file">The path to the modified file.</param>
        /// <param name="comparisonMethod">Options required for file comparison.</param>
        /// <returns>
        ///     ArrayList of <see cref="ItemDiff"/> calculated between the files.
        ///     The ArrayList is empty if the files are equals.
        ///     If there are too much differences null is returned.
        /// </returns>
        /// <exception cref="System.Exception">If some parameters are null</exception>
        public static DiffCollection CalculateTextDifferences(
            TextFile baseFile, TextFile file)
        {
            // The comparison method is taken from the base file only; the compared file's own
            // setting is not consulted.
            return CalculateTextDifferences(baseFile, file, baseFile.ComparisonMethod);
        }

        /// <summary>
        /// First calculates diff lines in a file, then it stablishes the equivalencies
        /// at a char level or at word level depending on bByChars parameter.
        /// </summary>
        public static DiffCollection CalculateTextDifferences(
            IDiffComparable baseFile,
            IDiffComparable file,
            ComparisonMethodTypes comparisonMethod)
        {
            return CalculateTextDifferences(baseFile, file, comparisonMethod, false);
        }

        /// <summary>
        ///     Creates an ArrayList that contains the differences to
        ///     calculate the final changes between two text files, depending
        ///     on the comparison type.
        /// </summary>
        /// <param name="baseFile">The baseline of the diff.</param>
        /// <param name="file">The modified file.</param>
        /// <param name="comparisonMethod">Options required for file comparison.</param>
        /// <param name="bByChars">Diff chunks vary depending on this parameter:
        ///     <list type="bullet">
        ///         <item><description><see langword="false"/>This method will
        ///         return diffs at line-level for all CalculateDiffsFromList,
        ///         line-diff-by-words for CalculateDiffsFromLineByWordList and
        ///         line-diff-by-tokens for CalculateDiffsFromLineByTokens if
        ///         it's possible.</description></item>
        ///         <item><description><see langword="true"/>This method will
        ///         return diffs at line-levelfor all CalculateDiffsFromList,
        ///         at chars level for CalculateDiffsFromLineByWordList if possible
        ///         (depends on comparison method used [ignore certain chars]) and
        ///         at words level for CalculateDiffsFromLineByTokens if
        ///         it's possible.</description></item>
        ///     </list>
        /// </param>
        /// <returns>
        ///     ArrayList of <see cref="ItemDiff"/> calculated between the files.
        ///     The ArrayList is empty if the files are equals.
        ///     If there are too much differences null is returned.
        /// </returns>
        public static DiffCollection CalculateTextDifferences(
            IDiffComparable baseFile, IDiffComparable file,
            ComparisonMethodTypes comparisonMethod, bool bByChars)
        {
            // Line-level differences are computed first; only Replaced entries are refined further
            // below.
            DiffCollection upperLevelDifferences = CalculateDifferences(baseFile, file);

            //equal files
            if (upperLevelDifferences == null)
                return null;

            //calculate difference in the inside of changed lines
            foreach (ItemDiff diff in upperLevelDifferences)
            {
                // Added and Removed lines have only one side, so there is nothing to compare
                // inside them.
                if (diff.DiffType == DifferenceType.Replaced)
                    CalculateDifferencesInsideLine(diff, comparisonMethod, bByChars);
            }

            return upperLevelDifferences;
        }

        /// <summary>
        ///     Calculates differences at the inside of the lines. It will return null if the
        ///     number of changes is so high that it would affect the memory and the ui.
        /// </summary>
        /// <param name="diff">The diff line-by-line returned by the algorithm.</param>
        /// <param name="comparisonMethod">Options required for file comparison.</param>
        private static void CalculateDifferencesInsideLine(
            ItemDiff diff, ComparisonMethodTypes comparisonMethod, bool bByChars)
        {
            // A Replaced entry needs both old and new data to refine.
            if (diff.OldData == null || diff.NewData == null)
                return;

            IDiffLine lineData1 = diff.OldData as IDiffLine;
            IDiffLine lineData2 = diff.NewData as IDiffLine;

            if (lineData1 == null || lineData2 == null)
            {
                return;
            }

            // Each line becomes its own comparable sequence, split by the same comparison method
            // and granularity as the outer diff.
            LineComparable bf = new LineComparable(lineData1.Content, comparisonMethod, bByChars);
            LineComparable file = new LineComparable(lineData2.Content, comparisonMethod, bByChars);

            try
            {
                // When the line holds too many changes the exception leaves DifferencesInsideDiff
                // unset and the line stays a plain replacement.
                diff.DifferencesInsideDiff = ObtainSolution(bf, file);
            }
            catch (TooManyDifferencesException)
            {
                // diff.DifferencesInsideDiff will be null
            }

            // The word split is cached on the lines only in word mode, so a later character-mode
            // pass does not pick up word tokens.
            if (!bByChars)
            {
                lineData1.CachePrecalculatedWords(bf);
                lineData2.CachePrecalculatedWords(file);
            }
        }

        /// <summary>
        ///     Calculates the diff solution when a new file is added. In this case, the algorithm
        ///     is sipler and saves the time.
        /// </summary>
        /// <param name="file">The added file.</param>
        /// <returns>
        ///     An ArrayList of <see cref="ItemDiff"/> calculated between the files.
        /// </returns>
        private static DiffCollection AllAdded(IDiffComparable file)
        {
            DiffCollection differences = new DiffCollection();
            for (int i = 0; i < file.NumElements; i++)
            {
                // Base position 0 anchors every added element before the first base line; compare
                // positions are 1-based.
                ItemDiff newDiff = new ItemDiff(0, i + 1, file.GetElement(i));
                differences.Add(newDiff);
            }
            return differences;
        }

        /// <summary>
        ///     Calculates the diff solution when a file is removed. In this case, the algorithm
        ///     is simpler and saves the time.
        /// </summary>
        /// <param name="fileBase">The removed file.</param>
        /// <returns>
        ///     An ArrayList of <see cref="ItemDiff"/> calculated between the files.
        /// </returns>
        private static DiffCollection AllRemoved(IDiffComparable fileBase)
        {
            DiffCollection differences = new DiffCollection();
            for (int i = 0; i < fileBase.NumElements; i++)
            {
                // Base positions are 1-based, so element i is reported at line i + 1.
                ItemDiff newDiff = new ItemDiff(i + 1, fileBase.GetElement(i));
                differences.Add(newDiff);
            }
            return differences;
        }

        /// <summary>
        ///     Calculates the diff solution when two files are compared.
        /// </summary>
        /// <param name="fileBase">The base file.</param>
        /// <param name="file">The modified file.</param>
        /// <returns>
        ///     An ArrayList of <see cref="ItemDiff"/> calculated between the files.
        ///     The ArrayList is empty if the files are equals.
        /// </returns>
        /// <exception cref="TooManyDifferencesException">If there are too much differences
        /// and could cause problems in the Memory and the User Interface</exception>
        internal static DiffCollection ObtainSolution(
            IDiffComparable fileBase, IDiffComparable file)
        {
            // A size gap over 32000 needs at least that many edits, so the search is refused
            // before any tree is built.
            if (Math.Abs(fileBase.NumElements - file.NumElements) > 32000)
            {
                throw new TooManyDifferencesException();
            }

            try
            {
                DiffTreeBase bf  = null;
                // A maxD of -1 lets the search run up to the full edit distance; the forward tree
                // it builds is kept to recover the edits.
                int minDifs = GetNumDifferences(
                    fileBase, file, -1, false, out bf);

                DifferenceTree forwardTree = bf as DifferenceTree;

                // With an unlimited budget a missing solution or a tree of the wrong type is a
                // fault, not a threshold hit.
                if (minDifs == -1 || forwardTree == null)
                {
                    throw new Exception(DifferencesLocalization.GetString(DifferencesLocalization.Name.DiffNotSolutionFound));
                }

                // The two-sided search returns the total edit count; halving it rounding up gives
                // the depth one side needs, e.g. 5 becomes 3.
                minDifs = (minDifs + 1) / 2;

                // Get Differences from forwardTree
                DiffCollection forwardChanges = forwardTree.ObtainDifferences();
                DiffCollection reverseChanges = null;

                // If the forward tree's meeting point is not the last element of both inputs, the
                // remaining tail is solved by a reverse tree starting there.
                if (forwardTree.SolutionSheet.BaseIndex < fileBase.NumElements - 1 ||
                    forwardTree.SolutionSheet.CompareIndex < file.NumElements - 1)
                {
                    // The forward tree is released before the reverse one grows so both are never
                    // held at full size at once.
                    DifferenceTree reverseTree = new DifferenceTree(
                        forwardTree.SolutionSheet.BaseIndex,
                        forwardTree.SolutionSheet.CompareIndex, true, fileBase, file);

                    // Free memory used by forwardTree

                    forwardTree = null;

                    // The reverse tree is only grown when its initial snake does not already reach
                    // the end, and never past minDifs levels.
                    if (reverseTree.SolutionSheet.IsEmpty)
                    {
                        for (int i = 1; i <= minDifs; i++)
                        {
                            reverseTree.AddLevel(i);

                            if (!reverseTree.SolutionSheet.IsEmpty)
                            {
                                break;
                            }
                        }
                    }

                    // Edits from the reverse part follow the forward ones, so the merge below sees
                    // them in base order.
                    reverseChanges = reverseTree.ObtainDifferences();

                    // Free memory used by reverseTree

                    reverseTree = null;
                }
                else
                {
                    forwardTree =  null;
                }

                // Return the differences needed to apply to the source file to get the target file

                return ObtainDifferences(forwardChanges , reverseChanges);
            }
            catch (System.OutOfMemoryException e)
            {
                // Running out of memory is reported as too many differences so callers can fall
                // back instead of crashing.
                throw new TooManyDifferencesException(e);
            }
        }

        // This method returns the smallest number of differences between source and target files,
        // being the max number of differences allowed equal to maxD and returning -2 if the
        // threshold is exceeded.
        private static int GetNumDifferences(
            IDiffComparable source, IDiffComparable target, int maxD)
        {
            // This is done to return an error quickly and not waste time checking variations.
            if (maxD > -1 && Math.Abs(source.NumElements - target.NumElements) > maxD)
                return -2;

            // Main method to check the differences between two IDiffComparable object.
            // This one doesn't return changes, it just return the num of differences.
            try
            {
                DiffTreeBase bf;
                return FileDiff.GetNumDifferences(source, target, maxD, true, out bf);
            }
            catch (TooManyDifferencesException)
            {
                // -2 marks "budget exceeded", apart from -1 which marks "no meeting within the
                // levels tried".
                return -2;
            }
        }

        // This method returns the number of differences between source and target files,
        // being the max number of differences allowed equal to maxD and returing -1 if
        // there is no solution in maxD steps.
        private static int GetNumDifferences(
            IDiffComparable source,
            IDiffComparable target,
            int maxD,
            Boolean bOnlyNumDifferences,
            out DiffTreeBase forwardTree)
        {
            try
            {
                if (bOnlyNumDifferences)
                {
                    // The distance-only tree is used when just the count is needed, and is handed
                    // back through the out parameter anyway.
                    forwardTree = new DistanceTree(-1, -1, true, source, target);
                }
                else
                {
                    forwardTree = new DifferenceTree(-1, -1, true, source, target);
                }

                // A non-empty solution before any level was added means the inputs match outright.
                if (!forwardTree.SolutionSheet.IsEmpty)
                {
                    return 0;
                }

                // The reverse tree starts from the last element of both inputs and grows toward
                // the start.
                DiffTreeBase reverseTree =
                        new DistanceTree(source.NumElements - 1, target.NumElements - 1,
                            false, source, target);

                if (maxD == -1)
                {
                    // Each side only needs half the worst case; inputs of 7 and 4 elements give (7
                    // + 4 + 1) / 2 = 6 levels.
                    maxD = (source.NumElements + target.NumElements + 1) / 2; // Maximum distance (only if insert all characters of both strings)
                }
                else
                {
                    // A budget of total edits becomes per-side levels, rounding up; a budget of 5
                    // allows 3 levels each.
                    maxD = (maxD + 1) / 2;
                }
                // Levels are capped at MAX_ALLOWED_D whatever the inputs, bounding time and
                // memory.
                maxD = Math.Min(maxD,MAX_ALLOWED_D);

                // Differentiate the parity of the diagonal displacement in the tree to check when they intercept each other.
                bool diag_dispalcement_par =
                    (reverseTree.DiagonalDisplacement % 2) != 0;

                int i;

                for (i = 1; i <= maxD; i++)
                {
                    forwardTree.AddLevel(i);

                    if (diag_dispalcement_par)
                    {
                        if (forwardTree.SearchCoincidence(reverseTree))
                        {
                                // A meeting after the forward step at level i means i forward and
                                // i - 1 reverse edits, e.g. level 3 gives 5.
                                return i + (i - 1);
                        }
                    }

                    reverseTree.AddLevel(i);

                    if (!diag_dispalcement_par)
                    {
                        if (reverseTree.SearchCoincidence(forwardTree))
                        {
                            // A meeting after the reverse step at level i means i edits from each
                            // side, e.g. level 3 gives 6.
                            return 2 * i;
                        }
                    }
                }

                // Stopping at the cap is an exception, while stopping at a smaller budget returns
                // -1.
                if (i >= MAX_ALLOWED_D)
                    throw new TooManyDifferencesException();

                //  Return error
                return -1;
            }
            catch (System.OutOfMemoryException e)
            {
                throw new TooManyDifferencesException(e);
            }
        }

        // This method obtains a single collection with all differences.

        private static DiffCollection ObtainDifferences(
            DiffCollection intialDifferences, DiffCollection endDifferences)
        {
            // Removals and additions are buffered in groups so adjacent runs can be paired into
            // replacements before output.
            DiffCollection differences = new DiffCollection();

            RemoveDifferencesGroup deletedLines = new RemoveDifferencesGroup();
            AddDifferencesGroup addedLines = new AddDifferencesGroup();

            ObtainDifferencesWithReplaceType(
                intialDifferences, ref deletedLines, ref addedLines, ref differences);

            // The reverse part is absent when the forward tree alone reached the end of both
            // inputs.
            if (endDifferences != null)
            {
                ObtainDifferencesWithReplaceType(
                    endDifferences, ref deletedLines, ref addedLines, ref differences);
            }

            // Check if there are differences at this moment
            if (deletedLines.DeletedLines.Count > 0 && addedLines.AddedLines.Count > 0)
            {
                // Combined added lines and removed lines
                CombinedAddedRemovedDifferences(
                    ref deletedLines, ref addedLines, ref differences);
            }

            // Insert unused removed lines
            if (deletedLines.DeletedLines.Count > 0)
            {
                // Removed lines are flushed before added ones, so leftovers keep that order in the
                // result.
                InsertRemovedUnused(
                    ref deletedLines, ref differences);
            }

            // Insert unused added lines
            if (addedLines.AddedLines.Count > 0)
            {
                InsertAddedUnused(
                    ref addedLines, ref differences);
            }

            return differences;
        }

        /// <summary>
        ///     Obtains a differences collection from an entryDifferences collection in which the changes
        ///     are labeled in levels of forwardTree. It differentiates between removed and added lines.
        /// </summary>
        /// <param name="entryDifferences">A collection of differences labeled in levels.</param>
        /// <param name="deletedLines">A collection of deleted lines for calculate the diff solution.</param>
        /// <param name="addedLines">A collection of added lines for calculate the diff solution.</param>
        /// <param name="differences">The collection to be calculated.</param>
        private static void ObtainDifferencesWithReplaceType(
            DiffCollection entryDifferences,
            ref RemoveDifferencesGroup deletedLines,
            ref AddDifferencesGroup addedLines,
            ref DiffCollection differences)
        {
            for (int i = 0; i < entryDifferences.Count; i++)
            {
                ItemDiff diff = entryDifferences[i];
                // Anything not marked Removed is handled as an addition.
                if (diff.DiffType.Equals(DifferenceType.Removed))
                {
                    CalculateFromRemoveDifference(diff, ref deletedLines, ref addedLines, ref differences);
                }
                else
                {
                    CalculateFromAddDifference(diff, ref deletedLines, ref addedLines, ref differences);
                }
            }
        }

        /// <summary>
        ///     Examinates a removed difference to determinate if can be put into
        ///     several lists of diff groups and creates a new one if required.
        /// </summary>
        /// <param name="difference">The difference being examinated.</param>
        /// <param name="deletedLines">A collection of deleted lines for calculate the diff solution.</param>
        /// <param name="addedLines">A collection of added lines for calculate the diff solution.</param>
        /// <param name="differences">The collection to be calculated.</param>
        private static void CalculateFromRemoveDifference(ItemDiff difference,
            ref RemoveDifferencesGroup deletedLines,
            ref AddDifferencesGroup addedLines,
            ref DiffCollection differences)
        {
                // This will run when deletedLines are empty
            if (deletedLines.DeletedLines.Count == 0)
            {
                // A new group tracks its first and last base line so later removals can extend it
                // only when contiguous.
                deletedLines = new RemoveDifferencesGroup(difference);
            }
            else if (deletedLines.LastDeletedLine + 1 == difference.BasePosition)
            {
                // Only the next base line extends the run; a gap starts a new group.
                deletedLines.DeletedLines.Add(difference);
                deletedLines.LastDeletedLine += 1;
            }
            else
            {
                // Check if there are differences at this moment
                if (addedLines.AddedLines.Count > 0)
                {
                    // Combined added lines and removed lines
                    CombinedAddedRemovedDifferences(ref deletedLines, ref addedLines, ref differences);
                }
                // Before the group is replaced, pending additions are paired with it and the rest
                // is flushed, so no buffered edit is lost.
                InsertRemovedUnused(ref deletedLines , ref differences);
                deletedLines = new RemoveDifferencesGroup(difference);
            }
        }

        /// <summary>
        ///     Examinates an add difference to determinate if can be put into
        ///     several lists of diff groups and creates a new one if required.
        /// </summary>
        /// <param name="difference">The difference being examinated.</param>
        /// <param name="deletedLines">A collection of deleted lines for calculate the diff solution.</param>
        /// <param name="addedLines">A collection of added lines for calculate the diff solution.</param>
        /// <param name="differences">The collection to be calculated.</param>
        private static void CalculateFromAddDifference(ItemDiff difference,
            ref RemoveDifferencesGroup deletedLines,
            ref AddDifferencesGroup addedLines,
            ref DiffCollection differences)
        {
            // This will run when addedLines ArrayList is empty
            if (addedLines.AddedLines.Count == 0)
            {
                // Added lines are grouped by the base line they are inserted after.
                addedLines = new AddDifferencesGroup(difference);
            }
            else if (addedLines.LastAddedLine == difference.BasePosition)
            {
                // Insertions after the same base line join the group without moving LastAddedLine.
                addedLines.AddedLines.Add(difference);
            }
            else if (deletedLines.DeletedLines.Count == 0)
            {
                // With no removals pending there is nothing to pair with, so the finished
                // additions go out as they are.
                InsertAddedUnused(ref addedLines , ref differences);
                addedLines = new AddDifferencesGroup(difference);
            }
            else if (!CanBeReplaced(deletedLines.FirstDeletedLine, deletedLines.LastDeletedLine, addedLines.LastAddedLine))
            {
                // Pending removals that come before the additions are flushed first so output
                // stays in base order.
                if (deletedLines.LastDeletedLine < addedLines.LastAddedLine)
                {
                    InsertRemovedUnused(ref deletedLines, ref differences);
                }
                InsertAddedUnused(ref addedLines , ref differences);
                addedLines = new AddDifferencesGroup(difference);
            }
            else if (CanBeReplaced(deletedLines.FirstDeletedLine, deletedLines.LastDeletedLine, difference.BasePosition))
            {
                // The new addition still falls in the removed range, so the group keeps growing
                // and the range grows with it.
                addedLines.AddedLines.Add(difference);
                addedLines.LastAddedLine = difference.BasePosition;
            }
            else
            {
                // The new addition falls outside the removed range, so the current groups are
                // paired and a fresh addition group starts.
                CombinedAddedRemovedDifferences(ref deletedLines, ref addedLines, ref differences);
                addedLines = new AddDifferencesGroup(difference);
            }
        }

        /// <summary>
        ///     Inserts a collection of removed lines without finding replaced lines.
        /// </summary>
        /// <param name="deletedLines">A collection of deleted lines for calculate the diff solution.</param>
        /// <param name="differences">The collection to be calculated.</param>
        private static void InsertRemovedUnused(
            ref RemoveDifferencesGroup deletedLines, ref DiffCollection differences)
        {
            foreach (ItemDiff d in deletedLines.DeletedLines)
            {
                differences.Add(d);
            }
            // The group is reset so the caller's reference no longer holds lines that are already
            // output.
            deletedLines = new RemoveDifferencesGroup();

        }

        /// <summary>
        ///     Inserts a collection of added lines without finding replaced lines.
        /// </summary>
        /// <param name="addedLines">A collection of added lines for calculate the diff solution.</param>
        /// <param name="differences">The collection to be calculated.</param>
        private static void InsertAddedUnused(
            ref AddDifferencesGroup addedLines, ref DiffCollection differences)
        {
            for (int i = 0; i < addedLines.AddedLines.Count; i++)
            {
                differences.Add(addedLines.AddedLines[i]);
            }
            addedLines = new AddDifferencesGroup();
        }

        /// <summary>
        ///     Inserts a list of removed lines without finding replaced lines from an index.
        /// </summary>
        /// <param name="firstIndexToRemove">The index from which we don't have to insert the lines.</param>
        /// <param name="deletedLines">A collection of deleted lines for calculate the diff solution.</param>
        /// <param name="differences">The collection to be calculated.</param>
        private static void InsertRemovedUnused(
            int firstIndexToRemove,
            ref RemoveDifferencesGroup deletedLines,
            ref DiffCollection differences)
        {
            // Only entries from firstIndexToRemove on are output; earlier ones were already used
            // in replacements.
            int listSize = deletedLines.DeletedLines.Count - firstIndexToRemove;
            for (int i = 0; i < listSize; i++)
            {
                ItemDiff d = deletedLines.DeletedLines[firstIndexToRemove++];
                differences.Add(d);
            }
            deletedLines = new RemoveDifferencesGroup();

        }

        /// <summary>
        ///     Inserts a list of added lines without finding replaced lines from an index.
        /// </summary>
        /// <param name="firstIndexToAdd">The index from which we don't have to insert the lines.</param>
        /// <param name="basePosition">The base position of the added line.</param>
        /// <param name="addedLines">A collection of added lines for calculate the diff solution.</param>
        /// <param name="differences">The collection to be calculated.</param>
        private static void InsertAddedUnused(
            int firstIndexToAdd,
            int basePosition,
            ref AddDifferencesGroup addedLines,
            ref DiffCollection differences)
        {
            int listSize = addedLines.AddedLines.Count - firstIndexToAdd;
            for (int i = 0; i < listSize; i++)
            {
                ItemDiff d = addedLines.AddedLines[firstIndexToAdd++];
                // Leftover additions are anchored at the last replaced base line so they follow
                // the replacements.
                d.BasePosition = basePosition;
                differences.Add(d);
            }
            // Only the list is cleared; LastAddedLine keeps its value.
            addedLines.AddedLines = new DiffCollection();
        }

        /// <summary>
        ///     Combines two sequences of added and removed lines and create a solution
        ///     for the ItemDiffList.
        /// </summary>
        /// <param name="deletedLines">A collection of deleted lines for calculate the diff solution.</param>
        /// <param name="addedLines">A collection of added lines for calculate the diff solution.</param>
        /// <param name="differences">The collection to be calculated.</param>
        private static void CombinedAddedRemovedDifferences(
            ref RemoveDifferencesGroup deletedLines,
            ref AddDifferencesGroup addedLines,
            ref DiffCollection differences)
        {
            // Calculate the replaced lines
            if (CanBeReplaced(deletedLines.FirstDeletedLine, deletedLines.LastDeletedLine, addedLines.LastAddedLine))
            {
                int replaceDifferences;
                int addedLinesCount = addedLines.AddedLines.Count;
                int removedLinesCount = deletedLines.DeletedLines.Count;

                // Insert replaced differences
                if (addedLinesCount <= removedLinesCount)
                {
                    // With fewer additions every addition becomes a replacement and the extra
                    // removals are output as removed.
                    replaceDifferences = addedLinesCount;
                    CreateReplaceDifferences(replaceDifferences, deletedLines,
                        addedLines, ref differences);
                    addedLines = new AddDifferencesGroup(); // clean the list
                    // Insert remove unused
                    InsertRemovedUnused(replaceDifferences, ref deletedLines , ref differences);
                    addedLines = new AddDifferencesGroup();  // clean the list
                }
                else
                {
                    // With fewer removals every removal is replaced and the extra additions are
                    // appended after the last replaced line.
                    replaceDifferences = removedLinesCount;
                    int basePosition = CreateReplaceDifferences(
                        replaceDifferences, deletedLines,
                        addedLines, ref differences);
                    // Insert added unused
                    InsertAddedUnused(replaceDifferences, basePosition, ref addedLines, ref differences);
                    deletedLines = new RemoveDifferencesGroup();    // clean the list
                }
            }
            else
            {
                // Insert all that ones are before first removed
                if (addedLines.LastAddedLine < deletedLines.FirstDeletedLine - 1)
                {
                    InsertAddedUnused(ref addedLines , ref differences);
                }
                else // insert all that ones that are before added
                {
                    InsertRemovedUnused(ref deletedLines , ref differences);
                }
            }
        }

        /// <summary>
        ///     Checks if a given set of lines can be counted as replaced lines.
        /// </summary>
        /// <param name="firstDeletedLine">The first removed line.</param>
        /// <param name="lastDeletedLine">The last removed line.</param>
        /// <param name="addedLine">The index of the added line that have
        ///  to be replaced if possible</param>
        /// <returns><see langword="true"/> if they can be replaced,
        /// <see langword="false"/> otherwise</returns>
        private static bool CanBeReplaced(
            int firstDeletedLine, int lastDeletedLine, int addedLine)
        {
            // The range starts one line early so an insertion right before the first removed line
            // counts; removing 5..7 accepts additions after lines 4 to 7.
            if ((firstDeletedLine - 1) <= addedLine && addedLine <= lastDeletedLine)
            {
                return true;
            }
            else
            {
                return false;
            }
        }

        /// <summary>
        ///     Creates the replaced lines from added lines and removed lines.
        /// </summary>
        /// <param name="numReplaceDifferences">The number of differences to
        /// be replaced.</param>
        /// <param name="deletedLines">The group of removed lines to be iterated.</param>
        /// <param name="addedLines">The group of added lines to be iterated.</param>
        /// <param name="differences">The replaced lines list to be created.</param>
        /// <returns> The position of the last replaced line in the list</returns>
        private static int CreateReplaceDifferences(
            int numReplaceDifferences,
            RemoveDifferencesGroup deletedLines, AddDifferencesGroup addedLines,
            ref DiffCollection differences)
        {
            ItemDiff d1,
                     d2 = null;

            for (int i = 0; i < numReplaceDifferences; i++)
            {
                d1 = addedLines.AddedLines[i];
                d2 = deletedLines.DeletedLines[i];
                // The addition entry is reused as the replacement, taking the removed line's
                // position and old data.
                d1.BasePosition = d2.BasePosition;
                d1.OldData = d2.OldData;
                d1.DiffType = DifferenceType.Replaced;
                differences.Add(d1);
            }
            // Assumes at least one pair; with zero pairs d2 stays null.
            return d2.BasePosition;
        }

        /// <summary>
        /// Groups consecutive differences into blocks with start and end positions on both sides;
        /// null input gives null.
        /// </summary>
        public static List<DifferencesBlock> GenerateDifferencesBlock(DiffCollection differences)
        {
            if (differences == null)
                return null;

            // -2 is chosen so the first change can never count as the same or the next base line.
            int basePosition        = -2;
            int currentComparePos   = -2;

            List<DifferencesBlock> generatedDifferencesBlocks = new List<DifferencesBlock>();

            DifferencesBlock diffBlock = null;
            foreach (ItemDiff change in differences)
            {
                if (InSameBlock(change, basePosition))
                {
                    basePosition = change.BasePosition;

                    // -1 marks a change with no compare side, so it leaves the compare range as it
                    // is.
                    if (change.ComparePosition != -1)
                    {
                        // A block that began with a removal gets its compare start from its first
                        // change that has one.
                        if (diffBlock.InitialComparePosition == -1)
                        {
                            diffBlock.InitialComparePosition = change.ComparePosition;
                        }

                        currentComparePos = change.ComparePosition;
                    }

                    diffBlock.Differences.Add(change);
                    continue;
                }

                if (diffBlock != null)
                {
                    // A block is closed with the last positions seen before the change that broke
                    // the run.
                    diffBlock.EndBasePosition = basePosition;
                    diffBlock.EndComparePosition = currentComparePos;

                    generatedDifferencesBlocks.Add(diffBlock);
                }

                basePosition = change.BasePosition;
                currentComparePos = change.ComparePosition;

                diffBlock = new DifferencesBlock();
                diffBlock.InitialBasePosition = basePosition;
                diffBlock.InitialComparePosition = change.ComparePosition;
                diffBlock.Differences.Add(change);
            }

            if (diffBlock != null)
            {
                diffBlock.EndBasePosition = basePosition;
                diffBlock.EndComparePosition = currentComparePos;

                generatedDifferencesBlocks.Add(diffBlock);
            }

            return generatedDifferencesBlocks;
        }

        /// <summary>
        /// A change joins the block on the same base line, or on the next one unless it is an
        /// addition, since an addition there starts a new insertion point.
        /// </summary>
        static bool InSameBlock(ItemDiff change, int prevBaseLine)
        {
            if (change.BasePosition == prevBaseLine)
                return true;

            if (!change.DiffType.Equals(DifferenceType.Added) &&
                (change.BasePosition == prevBaseLine + 1))
                return true;

            return false;
        }

        public static IList GetMoveInfo(
            IList blocks, ComparisonMethodTypes comparisonMethod,
            double perUnitOfChanges, int minNumLines)
        {
            // No blocks means no moves, reported as null rather than an empty list.
            if (blocks == null || blocks.Count == 0)
                return null;

            // Text groups are built once per block and reused by every pair comparison below.
            Dictionary<DifferencesBlock, TextBlockGroup> textBlockGroupByDiffBlock =
                CalculateTextBlockGroups(blocks, comparisonMethod);

            List<MoveInfo> movesWithAlternativeMoves = new List<MoveInfo>();

            foreach (DifferencesBlock diffBlock in blocks)
            {
                if (!textBlockGroupByDiffBlock.TryGetValue(diffBlock, out TextBlockGroup gr))
                    continue;

                // A block whose two sides are close enough is an in-place edit and is not offered
                // as a move.
                if (IsReplaceBlock(gr, perUnitOfChanges))
                    continue;

                // Check identification to the left
                SearchMoveDestination(
                    gr.BaseTextBlock, diffBlock, blocks, comparisonMethod,
                    perUnitOfChanges, minNumLines,
                    true, movesWithAlternativeMoves, textBlockGroupByDiffBlock);

                // Check identification to the right
                SearchMoveDestination(
                    gr.CompareTextBlock, diffBlock, blocks, comparisonMethod,
                    perUnitOfChanges, minNumLines,
                    false, movesWithAlternativeMoves, textBlockGroupByDiffBlock);
            }

            // replace movesWithAlternativeMoves with their moves in this deterministic list
            List<MoveBlock> finalListByOrder = new List<MoveBlock>();
            // The result follows the order moves were found, which follows the block order.
            foreach (MoveInfo m in movesWithAlternativeMoves)
                finalListByOrder.Add(m.Move);

            return finalListByOrder;
        }

        static Dictionary<DifferencesBlock, TextBlockGroup> CalculateTextBlockGroups(
            IList blocks, ComparisonMethodTypes comparisonMethod)
        {
            Dictionary<DifferencesBlock, TextBlockGroup> textBlockGroupByDiffBlock =
                new Dictionary<DifferencesBlock, TextBlockGroup>(blocks.Count);

            foreach (DifferencesBlock block in blocks)
                textBlockGroupByDiffBlock[block] = new TextBlockGroup(block, comparisonMethod);

            return textBlockGroupByDiffBlock;
        }

        static bool IsReplaceBlock(TextBlockGroup gr, double perUnitOfChanges)
        {
            // The edit budget scales with the larger side; sides of 8 and 12 elements at 0.25
            // allow ceil(3) = 3.
            int maxD = (int)Math.Ceiling(
                Math.Max(gr.BaseTextBlock.NumElements, gr.CompareTextBlock.NumElements)
                * perUnitOfChanges);
            return GetNumDifferences(gr.BaseTextBlock, gr.CompareTextBlock, maxD) > -1;
        }

        private static void SearchMoveDestination(
            TextBlock tBlock, DifferencesBlock targetBlock, IList blocks,
            ComparisonMethodTypes comparisonMethod,
            double perUnitOfChanges, int minNumLines, bool bSource,
            List<MoveInfo> moves,
            Dictionary<DifferencesBlock, TextBlockGroup> textBlockGroupByDiffBlock)
        {
            // Blocks shorter than minNumLines are never move sources.
            if (tBlock.NumLines < minNumLines)
                return;

            // Truncated, not rounded: 10 elements at 0.25 allow 2 differences.
            int numAllowedDifferences = (int)(tBlock.NumElements * perUnitOfChanges);

            // must update maxD when either:
            // - another move for current blocks has less differences
            // it attemps to update maxD in case the numDiffs would be equal or less

            MoveInfo currentMovBlock = GetMoveForBlock(targetBlock, bSource, moves);
            // An existing move for this block bounds the search to strictly fewer differences; an
            // exact one ends it.
            if (currentMovBlock != null)
            {
                if (currentMovBlock.numDiffs == 0)
                    return;

                numAllowedDifferences = Math.Min(
                    numAllowedDifferences, currentMovBlock.numDiffs - 1);
            }

            DifferenceRange moveCandidate = null;
            MoveInfo movBlock = null;

            foreach (DifferencesBlock block in blocks)
            {
                // A block is never a move target for itself.
                if (block == targetBlock)
                    continue;

                if (!textBlockGroupByDiffBlock.TryGetValue(block, out TextBlockGroup gr))
                    continue;

                // find matching move info
                MoveInfo forwardMoveBlock = GetMoveInfoForBlocks(
                    targetBlock, block, bSource, moves);

                if (forwardMoveBlock != null)
                {
                    // cannot create a better move than an existing one
                    if (forwardMoveBlock.numDiffs == 0)
                        return;

                    // An existing move between these same blocks also tightens the budget, so only
                    // better candidates replace it.
                    numAllowedDifferences = Math.Min(
                        numAllowedDifferences, forwardMoveBlock.numDiffs - 1);
                }

                // compare || check identification to the left || check identification to the right
                // always tBlock
                // never compare with srcBlock, srcBlock has already been compared
                TextBlock tBlockDst = bSource ? gr.CompareTextBlock : gr.BaseTextBlock;

                // numAllowedDifferences is tightened on every hit, so each later candidate must
                // beat the one before.
                moveCandidate = GetMoveCandidate(
                    tBlock, tBlockDst,
                    minNumLines, ref numAllowedDifferences);

                if (moveCandidate == null)
                    continue;

                movBlock = BuildMoveInfo(
                    block, targetBlock, tBlock, bSource,
                    numAllowedDifferences, moveCandidate);

                // A budget of 0 is left by both a 0 and a 1 differences candidate.
                bool bExactCandidate = numAllowedDifferences == 0 &&
                    IsExactMoveCandidate(tBlock, tBlockDst, moveCandidate);
                if (numAllowedDifferences == 0 && !bExactCandidate)
                    movBlock.numDiffs = 1;

                // Avoid to look for a better block if we find a 0 differences candidate.
                // It's no going to be a better candidate.
                if (bExactCandidate)
                    break;
            }

            // No candidate within the budget leaves the move list as it is.
            if (movBlock == null)
                return;

            // An entry for the same block pair is updated only when the new move has fewer
            // differences.
            MoveInfo reverseMovBlock = GetReverseMove(movBlock, moves);
            if (reverseMovBlock == null)
            {
                moves.Add(movBlock);
                return;
            }

            // current move is better, lets update it
            if (movBlock.numDiffs >= reverseMovBlock.numDiffs)
                return;

            reverseMovBlock.numDiffs = movBlock.numDiffs;
            reverseMovBlock.Move = movBlock.Move;
        }

        private static bool IsExactMoveCandidate(
            TextBlock sourceBlock, TextBlock targetBlock, DifferenceRange candidate)
        {
            IDiffComparable candidateBlock = targetBlock;
            if (candidate.StartLine != targetBlock.AbsoluteStartLine ||
                candidate.EndLine != targetBlock.AbsoluteEndLine)
            {
                candidateBlock = targetBlock.BuildSubTextBlock(
                    candidate.StartLine - targetBlock.AbsoluteStartLine,
                    candidate.EndLine - candidate.StartLine + 1);
            }
            return GetNumDifferences(sourceBlock, candidateBlock, 0) == 0;
        }

        private static MoveInfo BuildMoveInfo(
            DifferencesBlock diffBlock, DifferencesBlock targetDiffBlock,
            TextBlock textBlock, Boolean bSource, int maxD, DifferenceRange mvCandidate)
        {
            MoveInfo movBlock = new MoveInfo();

            // Store 0 difference as well, a block having 0 differences should
            // not be processed afterwards under any circumstances.
            movBlock.numDiffs = maxD == 0 ? 0 : maxD + 1;

            // move is always bases its destination on lower level blocks, that's how
            // we support chained moves, this is just the way this algorithm works
            if (bSource)
            {
                movBlock.SourceBlock = targetDiffBlock;
                movBlock.CompareBlock = diffBlock;
                movBlock.Move = new MoveBlock(
                    new DifferenceRange(
                        textBlock.AbsoluteStartLine,
                        textBlock.AbsoluteEndLine),
                    mvCandidate);
            }
            else
            {
                movBlock.SourceBlock = diffBlock;
                movBlock.CompareBlock = targetDiffBlock;
                movBlock.Move = new MoveBlock(
                    mvCandidate,
                    new DifferenceRange(
                        textBlock.AbsoluteStartLine,
                        textBlock.AbsoluteEndLine));
            }

            return movBlock;
        }

        private static MoveInfo GetMoveForBlock(
            DifferencesBlock block, Boolean bSource, List<MoveInfo> moves)
        {
            foreach (MoveInfo mvBlock in moves)
            {
                if (bSource)
                {
                    if (mvBlock.SourceBlock != block)
                        continue;

                    // A move only counts for the block when its range covers the whole block, not
                    // a sliding-window part.
                    if (mvBlock.Move.BaseRange.StartLine != block.InitialBasePosition ||
                        mvBlock.Move.BaseRange.EndLine != block.EndBasePosition)
                        continue;

                    return mvBlock;
                }

                // !bSource
                if (mvBlock.CompareBlock != block)
                    continue;

                if (mvBlock.Move.CompareRange.StartLine != block.InitialComparePosition ||
                    mvBlock.Move.CompareRange.EndLine != block.EndComparePosition)
                    continue;

                return mvBlock;
            }

            return null;
        }

        private static MoveInfo GetReverseMove(
            MoveInfo move, List<MoveInfo> moves)
        {
            foreach (MoveInfo b in moves)
            {
                // Pairs are compared by reference, so only the exact same block objects match.
                if (b.SourceBlock == move.SourceBlock &&
                    b.CompareBlock == move.CompareBlock)
                    return b;
            }

            return null;
        }

        // Checks backwards and forwards
        private static MoveInfo GetMoveInfoForBlocks(
            DifferencesBlock targetBlock, DifferencesBlock block,
            Boolean bSource, List<MoveInfo> moves)
        {
            if (moves.Count == 0)
                return null;

            // The source and compare roles depend on which side is being searched.
            DifferencesBlock src = bSource ? targetBlock : block;
            DifferencesBlock dst = !bSource ? targetBlock : block;

            foreach (MoveInfo b in moves)
            {
                if (b.SourceBlock == src && b.CompareBlock == dst)
                    return b;
            }

            return null;
        }

        internal static DifferenceRange GetMoveCandidate(
            TextBlock sourceBlock, TextBlock targetBlock,
            int minNumLines, ref int maxD)
        {
            // Targets shorter than minNumLines are never candidates.
            if (targetBlock.NumLines < minNumLines)
                return null;

            DifferenceRange result = null;
            int numDifferences =
                GetNumDifferences(sourceBlock, targetBlock, maxD);
            if (numDifferences > -1)
            {
                result = new DifferenceRange(
                    targetBlock.AbsoluteStartLine, targetBlock.AbsoluteEndLine);

                if (numDifferences == 0)
                {
                    // maxD is set to one below the found count, so only strictly better candidates
                    // pass later.
                    maxD = 0;
                    return result;
                }

                maxD = numDifferences - 1;
            }

            // Sliding windows only make sense when the target has more lines than the source.
            if (targetBlock.NumLines <= sourceBlock.NumLines)
                return result;

            // With no whole-block match, the window search is skipped unless the whole target is
            // within reach once the size gap is added to the budget.
            if (result == null && !IsValidMoveSlidingWindowCandidate(
                sourceBlock, targetBlock, maxD))
            {
                return null;
            }

            DifferenceRange slidingCandidate = GetMoveSlidingWindowCandidate(
                sourceBlock, targetBlock, ref maxD);
            if (slidingCandidate != null)
                return slidingCandidate;

            return result;
        }

        static bool IsValidMoveSlidingWindowCandidate(
            TextBlock sourceBlock, TextBlock targetBlock, int maxD)
        {
            // The size gap is added because extra target elements are all insertions, which a
            // window could cut away.
            maxD += Math.Abs(targetBlock.NumElements - sourceBlock.NumElements);

            // it will fail eventually if computation grows too much
            if (maxD > MAX_ALLOWED_D)
                return true;

            int numDifferences = GetNumDifferences(sourceBlock, targetBlock, maxD);
            // -2 means only "over budget", not "impossible", so the window search is still tried.
            if (numDifferences == -2)
                return true;

            return numDifferences >= 0;
        }

        static DifferenceRange GetMoveSlidingWindowCandidate(
            TextBlock sourceBlock, TextBlock targetBlock, ref int maxD)
        {
            DifferenceRange result = null;

            // lets use a breaker in case "no solution", attemping to not
            // waste a lot of compute wasting time
            int noSolutionBreaker = 0;

            // Window sizes grow from the source's line count up to one less than the target's.
            for (int i = sourceBlock.NumLines; i < targetBlock.NumLines; ++i)
            {
                // More than 10 window sizes in a row with no match ends the search.
                if (noSolutionBreaker > 10)
                {
                    // end
                    return result;
                }

                noSolutionBreaker += 1;

                bool bConsecutiveFailureToCompare = true;
                // Every start offset j whose window of i lines fits in the target is tried.
                for (int j = 0; j <= targetBlock.NumLines - i; ++j)
                {
                    SubTextBlock targetSubBlock = targetBlock.BuildSubTextBlock(j, i);

                    int numDifferences = GetNumDifferences(sourceBlock, targetSubBlock, maxD);
                    // A window with more elements than the source that is over budget is skipped
                    // and does not reset the failure flag.
                    if (numDifferences == -2 &&
                        sourceBlock.NumElements < targetSubBlock.NumElements)
                    {
                        continue;
                    }

                    bConsecutiveFailureToCompare = false;

                    if (numDifferences < 0)
                        continue;

                    noSolutionBreaker = 0;
                    // End line is inclusive: a 3-line window at offset 2 from line 10 gives 12 to
                    // 14.
                    result = new DifferenceRange(
                        targetBlock.AbsoluteStartLine + j, targetBlock.AbsoluteStartLine + j + i - 1);

                    // Optimization to not wasting time computing moves with more or equal differences
                    if (numDifferences == 0)
                    {
                        maxD = 0;
                        return result;
                    }

                    // Later windows must beat this count.
                    maxD = numDifferences - 1;
                }

                // When every window of this size was over budget and larger than the source,
                // bigger windows cannot help, so the search stops.
                if (bConsecutiveFailureToCompare)
                    return result;
            }

            return result;
        }

        public static readonly byte[] CHANGES_PER_UNIT_BASE_MOCK_HASH = { 1 };
        public static readonly byte[] CHANGES_PER_UNIT_MOCK_HASH = { 2 };
        /// <summary>
        /// Upper bound on search levels per side; reaching it raises TooManyDifferencesException.
        /// </summary>
        private const int MAX_ALLOWED_D = 16000;
    }

    class AddDifferencesGroup
    {
        public AddDifferencesGroup()
        {
            AddedLines = new DiffCollection();
            // -1 marks an empty group with no insertion point.
            LastAddedLine = -1;
        }

        public AddDifferencesGroup(ItemDiff difference)
        {
            AddedLines = new DiffCollection();
            LastAddedLine = difference.BasePosition;
            AddedLines.Add(difference);
        }

        public DiffCollection AddedLines;
        public int LastAddedLine;
    };

    class RemoveDifferencesGroup
    {
        public RemoveDifferencesGroup()
        {
            DeletedLines = new DiffCollection();
            FirstDeletedLine = -1;
            // -1 on both ends marks an empty group with no range yet.
            LastDeletedLine = -1;
        }

        public RemoveDifferencesGroup(ItemDiff difference)
        {
            DeletedLines = new DiffCollection();
            FirstDeletedLine = difference.BasePosition;
            LastDeletedLine = difference.BasePosition;
            DeletedLines.Add(difference);
        }

        public DiffCollection DeletedLines;
        public int FirstDeletedLine;
        public int LastDeletedLine;
    };

    class MoveInfo
    {
        internal DifferencesBlock SourceBlock;
        internal DifferencesBlock CompareBlock;
        internal MoveBlock Move;
        /// <summary>
        /// Stores the found difference count, or 0 for an exact match that cannot be beaten.
        /// </summary>
        internal int numDiffs;
    }
}
