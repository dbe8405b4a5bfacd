/*
 * Writes a whole BrExLayout and a given canvas size through a LayoutPrinter. Sections come in a
 * fixed order: branches, changesets, columns, labels, links, and finally the height and width.
 * Each section is a "name count" line and a blank line, then each object's block followed by a
 * blank line. A null collection is written as a count of 0.
 */
namespace Codice.Client.BaseCommands.BranchExplorer.Layout
{
    public class SerializedExplorerLayout
    {
        const string BRANCHES_SECTION = "branches";
        const string CHANGESETS_SECTION = "changesets";
        const string COLUMNS_SECTION = "columns";
        const string LABELS_SECTION = "labels";
        const string LINKS_SECTION = "links";
        const string SIZE_HEIGHT = "sizeheight";
        const string SIZE_WIDTH = "sizewidth";

        /// <summary>
        /// Canvas size given by the caller, written last; it is not recalculated here.
        /// </summary>
        BrExLayout.BrExSize mSize;

        public BrExLayout Data
        {
            get { return mData; }
        }

        BrExLayout mData = null;

        /// <summary>
        /// Neither argument is checked here; a null layout is rejected only when Serialize is
        /// called.
        /// </summary>
        public SerializedExplorerLayout(BrExLayout data, BrExLayout.BrExSize size)
        {
            mData = data;
            mSize = size;
        }

        /// <summary>
        /// Save the serialized object
        /// </summary>
        /// <param name="printer">The printer to save the object with</param>
        public void Serialize(LayoutPrinter printer)
        {
            // Rejects a null layout before anything is written, so the output gets no partial
            // sections.
            if (mData == null)
            {
                throw new System.NotImplementedException(
                    "Serializing a null ExplorerLayout is not allowed");
            }

            // A reader has to expect sections in this same order, since no section is found by
            // searching.
            SerializeBranchDraws(printer);
            SerializeChangesetDraws(printer);
            SerializeColumnDraws(printer);
            SerializeLabelDraws(printer);
            SerializeLinkDraws(printer);
            SerializeSize(printer);
        }

        /// <summary>
        /// WriteIntValue ends the count line and WriteEOL adds a blank one, so two branches give
        /// "branches 2", a blank line, then each block followed by a blank line.
        /// </summary>
        void SerializeBranchDraws(LayoutPrinter printer)
        {
            if (mData.BranchDraws == null)
            {
                printer.WriteIntValue(BRANCHES_SECTION, 0);
                printer.WriteEOL();
                return;
            }

            printer.WriteIntValue(BRANCHES_SECTION, mData.BranchDraws.Count);
            printer.WriteEOL();

            foreach (BranchDrawInfo draw in mData.BranchDraws)
            {
                SerializedDrawingObject.SerializeBranchDrawInfo(draw, printer);
                printer.WriteEOL();
            }
        }

        /// <summary>
        /// Changesets are written after branches; their blocks refer to branches only by Guid.
        /// </summary>
        void SerializeChangesetDraws(LayoutPrinter printer)
        {
            if (mData.ChangesetDraws == null)
            {
                printer.WriteIntValue(CHANGESETS_SECTION, 0);
                printer.WriteEOL();
                return;
            }

            printer.WriteIntValue(CHANGESETS_SECTION, mData.ChangesetDraws.Count);
            printer.WriteEOL();

            foreach (ChangesetDrawInfo draw in mData.ChangesetDraws)
            {
                SerializedDrawingObject.SerializeChangesetDrawInfo(draw, printer);
                printer.WriteEOL();
            }
        }

        /// <summary>
        /// Column blocks carry no Guid, only the index taken from each column's tag.
        /// </summary>
        void SerializeColumnDraws(LayoutPrinter printer)
        {
            if (mData.ColumnDraws == null)
            {
                printer.WriteIntValue(COLUMNS_SECTION, 0);
                printer.WriteEOL();
                return;
            }

            printer.WriteIntValue(COLUMNS_SECTION, mData.ColumnDraws.Count);
            printer.WriteEOL();

            foreach (ColumnDrawInfo draw in mData.ColumnDraws)
            {
                SerializedDrawingObject.SerializeColumnDrawInfo(draw, printer);
                printer.WriteEOL();
            }
        }

        void SerializeLabelDraws(LayoutPrinter printer)
        {
            if (mData.LabelDraws == null)
            {
                printer.WriteIntValue(LABELS_SECTION, 0);
                printer.WriteEOL();
                return;
            }

            printer.WriteIntValue(LABELS_SECTION, mData.LabelDraws.Count);
            printer.WriteEOL();

            foreach (LabelDrawInfo draw in mData.LabelDraws)
            {
                SerializedDrawingObject.SerializeLabelDrawInfo(draw, printer);
                printer.WriteEOL();
            }
        }

        /// <summary>
        /// Each link block refers to its source, destination and interval changesets by Guid.
        /// </summary>
        void SerializeLinkDraws(LayoutPrinter printer)
        {
            if (mData.LinkDraws == null)
            {
                printer.WriteIntValue(LINKS_SECTION, 0);
                printer.WriteEOL();
                return;
            }

            printer.WriteIntValue(LINKS_SECTION, mData.LinkDraws.Count);
            printer.WriteEOL();

            foreach (LinkDrawInfo draw in mData.LinkDraws)
            {
                SerializedDrawingObject.SerializeLinkDrawInfo(draw, printer);
                printer.WriteEOL();
            }
        }

        /// <summary>
        /// Height before width, with no blank line after; these are the last two lines of the
        /// output.
        /// </summary>
        void SerializeSize(LayoutPrinter printer)
        {
            printer.WriteIntValue(SIZE_HEIGHT, mSize.Height);
            printer.WriteIntValue(SIZE_WIDTH, mSize.Width);
        }
    }
}
