/*
 * Holds a set of integer and float drawing measurements with default values, read and written
 * through plain properties. Each property wraps one protected field with no checks, so any value
 * is accepted, including a negative one, and a subclass can change a default by assigning the
 * field. Each instance carries its own copy of the values, while MAX_LABELS_PER_CHANGESET is one
 * static value shared by all.
 */
namespace Codice.Client.BaseCommands
{
    public class DrawingManagerProperties
    {
        public int LabelContainerWidth
        {
            get { return mLabelContainerWidth; }
            set { mLabelContainerWidth = value; }
        }

        public int LabelContainerHeight
        {
            get { return mLabelContainerHeight; }
            set { mLabelContainerHeight = value; }
        }

        public int SubBranchOffset
        {
            get { return mSubBranchOffset; }
            set { mSubBranchOffset = value; }
        }

        public int LeftMargin
        {
            get { return mLeftMargin; }
            set { mLeftMargin = value; }
        }

        public int ChildBranchOffset
        {
            get { return mChildBranchOffset; }
            set { mChildBranchOffset = value; }
        }

        public int ParentLinkStartOffsetX
        {
            get { return mParentLinkStartOffsetX; }
            set { mParentLinkStartOffsetX = value; }
        }

        public int ParentLinkEndOffsetX
        {
            get { return mParentLinkEndOffsetX; }
            set { mParentLinkEndOffsetX = value; }
        }

        public int ParentLinkStartOffsetY
        {
            get { return mParentLinkStartOffsetY; }
            set { mParentLinkStartOffsetY = value; }
        }

        public int ParentLinkEndOffsetY
        {
            get { return mParentLinkEndOffsetY; }
            set { mParentLinkEndOffsetY = value; }
        }

        public int LabelsTop
        {
            get { return mLabelsTop; }
            set { mLabelsTop = value; }
        }

        public int LabelsHeight
        {
            get { return mLabelsHeight; }
            set { mLabelsHeight = value; }
        }

        /// <summary>
        /// Integer ratio with a default of 4; the setter accepts any int.
        /// </summary>
        public int LinkPointRatio
        {
            get { return mLinkPointRatio; }
            set { mLinkPointRatio = value; }
        }

        public int BranchesTop
        {
            get { return mBranchesTop; }
            set { mBranchesTop = value; }
        }

        public int DatesTop
        {
            get { return mDatesTop; }
            set { mDatesTop = value; }
        }

        public int DateHeaderHeight
        {
            get { return mDateHeaderHeight; }
            set { mDateHeaderHeight = value; }
        }

        public int BranchEndOffsetX
        {
            get { return mBranchEndOffsetX; }
            set { mBranchEndOffsetX = value; }
        }

        public int SubBranchHeight
        {
            get { return mSubBranchHeight; }
            set { mSubBranchHeight = value; }
        }

        public int BranchHeight
        {
            get { return mBranchHeight; }
            set { mBranchHeight = value; }
        }

        public int ChangesetHeight
        {
            get { return mChangesetHeight; }
            set { mChangesetHeight = value; }
        }

        public int ChangesetWidth
        {
            get { return mChangesetWidth; }
            set { mChangesetWidth = value; }
        }

        public int ChangesetDrawingWidth
        {
            get { return mChangesetDrawingWidth; }
            set { mChangesetDrawingWidth = value; }
        }

        public int ChangesetDrawingHeight
        {
            get { return mChangesetDrawingHeight; }
            set { mChangesetDrawingHeight = value; }
        }

        public int ChangesetOffsetX
        {
            get { return mChangesetOffsetX; }
            set { mChangesetOffsetX = value; }
        }

        public int ChangesetOffsetY
        {
            get { return mChangesetOffsetY; }
            set { mChangesetOffsetY = value; }
        }

        public int LinkStartOffsetX
        {
            get { return mLinkStartOffsetX; }
            set { mLinkStartOffsetX = value; }
        }

        public int LinkEndOffsetX
        {
            get { return mLinkEndOffsetX; }
            set { mLinkEndOffsetX = value; }
        }

        public int LinkStartOffsetY
        {
            get { return mLinkStartOffsetY; }
            set { mLinkStartOffsetY = value; }
        }

        public int LinkEndOffsetY
        {
            get { return mLinkEndOffsetY; }
            set { mLinkEndOffsetY = value; }
        }

        /// <summary>
        /// One of three float settings, with a default of 0.5. No range is enforced.
        /// </summary>
        public float LinkTension
        {
            get { return mLinkTension; }
            set { mLinkTension = value; }
        }

        /// <summary>
        /// Float with a default of 0.85.
        /// </summary>
        public float CurveFactor
        {
            get { return mCurveFactor; }
            set { mCurveFactor = value; }
        }

        /// <summary>
        /// Starts at 1 and is stored per instance, so two instances can hold different zoom values.
        /// </summary>
        public float CurrentZoom
        {
            get { return mCurrentZoom; }
            set { mCurrentZoom = value; }
        }

        /// <summary>
        /// Integer with a default of 100.
        /// </summary>
        public int RatioY
        {
            get { return mRatioY; }
            set { mRatioY = value; }
        }

        /// <summary>
        /// Its default of -50 is the only negative one; the setter takes any int.
        /// </summary>
        public int BranchCaptionOffsetY
        {
            get { return mBranchCaptionOffsetY; }
            set { mBranchCaptionOffsetY = value; }
        }

        public int BranchCaptionOffsetX
        {
            get { return mBranchCaptionOffsetX; }
            set { mBranchCaptionOffsetX = value; }
        }

        public int LabelCaptionOffsetY
        {
            get { return mLabelCaptionOffsetY; }
            set { mLabelCaptionOffsetY = value; }
        }

        public int LabelCaptionOffsetX
        {
            get { return mLabelCaptionOffsetX; }
            set { mLabelCaptionOffsetX = value; }
        }

        public int LabelCaptionHeight
        {
            get { return mLabelCaptionHeight; }
            set { mLabelCaptionHeight = value; }
        }

        /// <summary>
        /// Defaults for the properties above; each field backs exactly one property whose name is
        /// the field name without the m prefix. The default vertical values are ordered, though
        /// nothing enforces it: dates start at 8 with a 30-high header ending at 38, labels start
        /// at 85, and branches at 110.
        /// </summary>
        protected int mBranchesTop = 110;
        protected int mDatesTop = 8;
        protected int mDateHeaderHeight = 30;
        protected int mBranchEndOffsetX = 15;
        /// <summary>
        /// BranchHeight 24 and SubBranchHeight 40 are separate defaults; nothing here ties one to
        /// the other.
        /// </summary>
        protected int mBranchHeight = 24;
        protected int mSubBranchHeight = 40;
        protected int mChangesetHeight = 28;
        protected int mChangesetWidth = 70;
        /// <summary>
        /// By default the changeset drawing (34 by 24) is smaller than the changeset cell (70 by
        /// 28), but the setters don't keep it that way.
        /// </summary>
        protected int mChangesetDrawingWidth = 34;
        protected int mChangesetDrawingHeight = 24;
        protected int mChangesetOffsetY = 0;
        protected int mChangesetOffsetX = 12;
        protected int mLabelContainerWidth = 64;
        protected int mLabelContainerHeight = 64;
        protected int mLinkStartOffsetX = 60;
        protected int mLinkEndOffsetX = 70;
        protected int mLinkStartOffsetY = 15;
        protected int mLinkEndOffsetY = 15;
        protected int mLinkPointRatio = 4;
        protected float mLinkTension = 0.5f;
        protected int mParentLinkStartOffsetX = 12;
        protected int mParentLinkEndOffsetX = 30;
        protected int mParentLinkStartOffsetY = 30;
        protected int mParentLinkEndOffsetY = 0;
        protected float mCurveFactor = 0.85F;
        protected float mCurrentZoom = 1;
        protected int mRatioY = 100;
        protected int mBranchCaptionOffsetY = -50;
        protected int mBranchCaptionOffsetX = 5;
        protected int mLabelsTop = 85;
        protected int mLabelsHeight = 5;
        protected int mLabelCaptionOffsetY = 25;
        protected int mLabelCaptionOffsetX = 4;
        protected int mLabelCaptionHeight = 18;
        protected int mChildBranchOffset = 10;
        protected int mSubBranchOffset = 5;
        protected int mLeftMargin = 3;

        /// <summary>
        /// Public, static and not readonly, so a change made anywhere affects every user of the
        /// class; the default is 3.
        /// </summary>
        public static int MAX_LABELS_PER_CHANGESET = 3;
    }
}
