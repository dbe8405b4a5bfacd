/*
 * Difference for an xlink, identified by its Xlink object instead of by revision info: the base is
 * built with a null revision and a null base revision, and the xlink and base xlink fill their
 * roles. It always reports itself as a directory. It takes its item id from the xlink's GUID and
 * counts as a content change only while a base xlink is set.
 */
using System;

using Codice.CM.Common.Tree;

namespace Codice.CM.Common.Merge
{
    [Serializable]
    public class DiffXlinkChanged : DiffChanged
    {
        public DiffXlinkChanged(
            Xlink xlink,
            int itemFSProtection,
            string path,
            long parentItemId,
            DiffNodeStatus status)
            : this(xlink, itemFSProtection, path, parentItemId, status, null, CLEANED_BASE_ITEM_FS)
        {
        }

        /// <summary>
        /// The base protection is passed on, so protection changes are still detected by the base
        /// class.
        /// </summary>
        public DiffXlinkChanged(
            Xlink xlink,
            int itemFSProtection,
            string path,
            long parentItemId,
            DiffNodeStatus status,
            Xlink baseXlink,
            int baseItemFSProtection)
            : base(null, itemFSProtection, path, parentItemId, status, null, baseItemFSProtection)
        {
            mXlink = xlink;
            mBaseXlink = baseXlink;
        }

        public Xlink Xlink
        {
            get { return mXlink; }
            set { mXlink = value; }
        }

        public Xlink BaseXlink
        {
            get { return mBaseXlink; }
            set { mBaseXlink = value; }
        }

        public override bool IsContentChanged
        {
            get { return (mBaseXlink != null); }
        }

        public override bool IsDirectory
        {
            get { return true; }
        }

        /// <summary>
        /// -1 when no xlink is set; otherwise the GUID, so item id comparisons on xlinks compare
        /// GUIDs and not revision item ids.
        /// </summary>
        public override object ItemId
        {
            get
            {
                if (mXlink == null)
                    return -1;

                return mXlink.GUID;
            }
        }

        /// <summary>
        /// Clearing the base xlink makes IsContentChanged false.
        /// </summary>
        public override void CleanContentChange()
        {
            mBaseXlink = null;
        }

        Xlink mBaseXlink;
        Xlink mXlink;
    }
}
