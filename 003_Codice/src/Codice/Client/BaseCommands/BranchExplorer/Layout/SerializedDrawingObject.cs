/*
 * Static helpers that write each kind of branch explorer draw object as a block of "name value"
 * lines through a LayoutPrinter. A block opens with a header line and, for most kinds, a caption
 * and bounds, followed by fields in a fixed order for that kind. A reference to another draw
 * object is written as its Guid, or as "null" when missing. Lists of labels and sub-branches are
 * preceded by their count, so a reader knows how many lines follow.
 */
using Codice.CM.Common;

namespace Codice.Client.BaseCommands.BranchExplorer.Layout
{
    public class SerializedDrawingObject
    {
        /// <summary>
        /// Header keys that open each block; branch and changeset headers carry the object's Guid
        /// after the key.
        /// </summary>
        const string COLUMN_SECTION_NAME = "column";
        const string BRANCH_SECTION_NAME = "branch";
        const string CHANGESET_SECTION_NAME = "changeset";
        const string LABEL_SECTION_NAME = "label";
        const string LINK_SECTION_NAME = "link";
        const string LABEL_NAMES_SECTION_NAME = "names";

        /// <summary>
        /// Field keys written inside blocks.
        /// </summary>
        const string OBJECT_BOUNDS = "bounds";
        const string COLUMN_INDEX = "index";
        const string BRANCH_SUBBRANCH_INITIAL = "inicset";
        const string BRANCH_SUBBRANCH_FINAL = "endcset";
        const string BRANCH_SUBBRANCH_DEPTH = "depth";
        const string CSET_ISHEAD = "ishead";
        const string CSET_ISWORKSPACECSET = "isworkspacechangeset";
        const string CSET_PARENT = "parent";
        const string CSET_RELEVANTPARENT = "relevantparent";
        const string LABEL_CAPTIONBOUNDS = "captionbounds";
        const string LINK_ISPENDING = "ispending";
        const string LINK_SOURCE = "source";
        const string LINK_DESTINATION = "destination";
        const string LINK_INTERVAL_INITIAL = "intervalinitialcset";
        const string LINK_INTERVAL_FINAL = "intervalfinalcset";
        const string LINK_MERGETYPE_MERGE = "merge";
        const string LINK_MERGETYPE_CHERRYPICK = "cherry-pick";
        const string LINK_MERGETYPE_CHERRYPICKSUBSTRACTIVE = "cherry-pick-subtractive";
        const string LINK_MERGETYPE_INTERVALCHERRYPICK = "interval-cherry-pick";
        const string LINK_MERGETYPE_INTERVALCHERRYPICKSUBSTRACTIVE = "interval-cherry-pick-subtractive";

        const string SUBBRANCHES_SECTION_NAME = "subbranches";

        /// <summary>
        /// The index line casts Tag to int, so a column's tag is expected to hold an int.
        /// </summary>
        public static void SerializeColumnDrawInfo(ColumnDrawInfo draw, LayoutPrinter printer)
        {
            CmAssert.CheckForNullParams(draw, printer);

            printer.WriteLine(COLUMN_SECTION_NAME);
            printer.WriteCaption(draw.Caption);
            printer.WriteRectangle(OBJECT_BOUNDS, draw.Bounds);
            printer.WriteIntValue(COLUMN_INDEX, (int)draw.Tag);
        }

        /// <summary>
        /// Written as the header "branch &lt;guid&gt;", then caption, bounds, two flags, the head
        /// changeset reference and the sub-branch list.
        /// </summary>
        public static void SerializeBranchDrawInfo(BranchDrawInfo draw, LayoutPrinter printer)
        {
            CmAssert.CheckForNullParams(draw, printer);

            printer.WriteGuid(BRANCH_SECTION_NAME, draw.Guid);
            printer.WriteCaption(draw.Caption);
            printer.WriteRectangle(OBJECT_BOUNDS, draw.Bounds);
            printer.WriteBool("isworkspacebranch", draw.IsWorkspaceBranch);
            printer.WriteBool("isempty", IsEmpty(draw));

            WriteReference("headchangeset", draw.HeadChangeset, printer);
            WriteSubbranches(draw.SubBranchContainers, printer);
        }

        /// <summary>
        /// A branch whose tag is not a BrExBranch is written as not empty.
        /// </summary>
        static bool IsEmpty(BranchDrawInfo draw)
        {
            BrExBranch branch = draw.Tag as BrExBranch;
            if (branch == null)
                return false;

            return branch.IsEmpty();
        }

        /// <summary>
        /// The last line reuses the branch header key, so "branch &lt;guid&gt;" also appears inside
        /// a changeset block and only its position tells it apart from a header.
        /// </summary>
        public static void SerializeChangesetDrawInfo(ChangesetDrawInfo draw, LayoutPrinter printer)
        {
            CmAssert.CheckForNullParams(draw, printer);

            printer.WriteGuid(CHANGESET_SECTION_NAME, draw.Guid);
            printer.WriteCaption(draw.Caption);
            printer.WriteRectangle(OBJECT_BOUNDS, draw.Bounds);
            printer.WriteBool(CSET_ISHEAD, draw.IsHead);
            printer.WriteBool(CSET_ISWORKSPACECSET, draw.IsWorkspaceChangeset);
            printer.WriteBool("ischeckoutchangeset", draw.IsCheckoutChangeset);

            WriteReference(CSET_PARENT, draw.Parent, printer);
            WriteReference(CSET_RELEVANTPARENT, draw.RelevantParent, printer);
            WriteReference(BRANCH_SECTION_NAME, draw.Branch, printer);
        }

        /// <summary>
        /// A label block can list several label names for one changeset, counted on the "names"
        /// line.
        /// </summary>
        public static void SerializeLabelDrawInfo(LabelDrawInfo draw, LayoutPrinter printer)
        {
            CmAssert.CheckForNullParams(draw, printer);

            printer.WriteLine(LABEL_SECTION_NAME);
            printer.WriteCaption(draw.Caption);
            printer.WriteRectangle(OBJECT_BOUNDS, draw.Bounds);
            printer.WriteRectangle(LABEL_CAPTIONBOUNDS, draw.CaptionBounds);

            WriteReference(CHANGESET_SECTION_NAME, draw.Changeset, printer);
            WriteLabels(draw.Labels, printer);
        }

        /// <summary>
        /// The block opens with the merge type line, such as "link merge". With no merge interval,
        /// the two interval keys are written bare with no value, unlike WriteReference, which would
        /// write "null".
        /// </summary>
        public static void SerializeLinkDrawInfo(LinkDrawInfo draw, LayoutPrinter printer)
        {
            CmAssert.CheckForNullParams(draw, printer);

            WriteMergeType(LINK_SECTION_NAME, draw.MergeType, printer);
            printer.WriteBool(LINK_ISPENDING, draw.Pending);
            WriteReference(LINK_SOURCE, draw.SourceChangeset, printer);
            WriteReference(LINK_DESTINATION, draw.DestinationChangeset, printer);

            if (draw.MergeInterval == null)
            {
                printer.WriteLine(LINK_INTERVAL_INITIAL);
                printer.WriteLine(LINK_INTERVAL_FINAL);
            }
            else
            {
                WriteReference(LINK_INTERVAL_INITIAL, draw.MergeInterval.InitialChangeset, printer);
                WriteReference(LINK_INTERVAL_FINAL, draw.MergeInterval.FinalChangeset, printer);
            }
        }

        /// <summary>
        /// Null and empty lists both give "names 0". Two labels give "names 2" followed by the two
        /// names, each on its own line with no key.
        /// </summary>
        static void WriteLabels(BrExLabel[] labels, LayoutPrinter printer)
        {
            if (labels == null || labels.Length == 0)
            {
                printer.WriteIntValue(LABEL_NAMES_SECTION_NAME, 0);
                return;
            }

            printer.WriteIntValue(LABEL_NAMES_SECTION_NAME, labels.Length);
            foreach (BrExLabel label in labels)
            {
                printer.WriteLine(label.Name);
            }
        }

        /// <summary>
        /// A MergeType not listed here writes no line, so such a link block would start at its
        /// "ispending" line.
        /// </summary>
        static void WriteMergeType(string sectionName, MergeType mergeType, LayoutPrinter printer)
        {
            switch (mergeType)
            {
                case MergeType.Merge:
                    printer.WriteString(sectionName, LINK_MERGETYPE_MERGE);
                    break;

                case MergeType.Cherrypicking:
                    printer.WriteString(sectionName, LINK_MERGETYPE_CHERRYPICK);
                    break;

                case MergeType.CherrypickSubtractive:
                    printer.WriteString(sectionName, LINK_MERGETYPE_CHERRYPICKSUBSTRACTIVE);
                    break;

                case MergeType.IntervalCherrypick:
                    printer.WriteString(sectionName, LINK_MERGETYPE_INTERVALCHERRYPICK);
                    break;

                case MergeType.IntervalCherrypickSubtractive:
                    printer.WriteString(sectionName, LINK_MERGETYPE_INTERVALCHERRYPICKSUBSTRACTIVE);
                    break;
            }
        }

        /// <summary>
        /// Writes the count and then four lines per sub-branch, so a reader can skip count × 4
        /// lines.
        /// </summary>
        static void WriteSubbranches(SubBranchContainerDrawInfo[] subBranches, LayoutPrinter printer)
        {
            if (subBranches == null || subBranches.Length == 0)
            {
                printer.WriteIntValue(SUBBRANCHES_SECTION_NAME, 0);
                return;
            }

            printer.WriteIntValue(SUBBRANCHES_SECTION_NAME, subBranches.Length);

            foreach (SubBranchContainerDrawInfo subBranch in subBranches)
            {
                WriteSubBranch(subBranch, printer);
            }
        }

        /// <summary>
        /// Four lines in a fixed order: bounds, initial changeset, final changeset, depth.
        /// </summary>
        static void WriteSubBranch(SubBranchContainerDrawInfo subBranch, LayoutPrinter printer)
        {
            printer.WriteRectangle(OBJECT_BOUNDS, subBranch.Bounds);
            WriteReference(BRANCH_SUBBRANCH_INITIAL, subBranch.IniChangeset, printer);
            WriteReference(BRANCH_SUBBRANCH_FINAL, subBranch.EndChangeset, printer);
            printer.WriteIntValue(BRANCH_SUBBRANCH_DEPTH, subBranch.Depth);
        }

        /// <summary>
        /// Writes the referenced object's Guid, or "null" when there is none, under the given key.
        /// </summary>
        static void WriteReference(
            string name, ObjectDrawInfo objectDrawInfo, LayoutPrinter printer)
        {
            if (objectDrawInfo == null)
            {
                printer.WriteNull(name);
                return;
            }

            printer.WriteGuid(name, objectDrawInfo.Guid);
        }
    }
}
