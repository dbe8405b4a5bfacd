namespace Codice.CM.Client.Differences.Graphic
{
    /// <summary>
    /// Wrapper for two DiffRegions. One for the source-base changeset diff, and other for the
    /// base-destination changeset diff.
    /// </summary>
    public class SplitterRegions
    {
        /// <summary>
        /// Diff between the source changeset and the base changeset.
        /// </summary>
        public DiffRegions SrcBase
        {
            get { return mSrcBase; }
        }

        /// <summary>
        /// Diff between the base changeset and the destination changeset.
        /// </summary>
        public DiffRegions BaseDst
        {
            get { return mBaseDst; }
        }

        /// <summary>
        /// Both diffs are always present, so callers can fill either one without a null check.
        /// </summary>
        DiffRegions mSrcBase;
        DiffRegions mBaseDst;

        public SplitterRegions()
        {
            mSrcBase = new DiffRegions();
            // Each wrapped DiffRegions starts with empty Left and Right lists.
            mBaseDst = new DiffRegions();
        }
    }
}
