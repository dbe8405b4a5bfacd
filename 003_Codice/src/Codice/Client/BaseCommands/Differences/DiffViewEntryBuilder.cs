/*
 * Builds DiffViewEntry objects for added, deleted, changed and moved items, each in a revision
 * form and, apart from moves, in an xlink form. Added and moved-only entries fill only the right
 * side and deleted entries only the left. Changed entries fill both sides and then
 * CalculateTypeFromContent picks Different or Equals by comparing file protection, revision hashes
 * and generated xlink text. Revision sides get the owner name resolved on the side's server and
 * the changeset text, while xlink sides are replaced by a CodeReviewXlinkData carrying the GUID,
 * the human-readable xlink data and the mount.
 */
using Codice.CM.Common;
using Codice.CM.Common.Mount;
using Codice.CM.Common.Tree;
using Codice.Client.Common;
using Codice.Client.Common.Xlinks;

namespace Codice.Client.BaseCommands.Differences
{
    public class DiffViewEntryBuilder
    {
        public DiffViewEntryBuilder(BranchResolver brResolver)
        {
            mXlinkDataGenerator = new HumanReadableXlinkDataGenerator(brResolver);
        }

        /// <summary>
        /// Mount and data type are set on the side before FillEntryDataFromRev, which resolves the
        /// owner through the side's RepositorySpec server. Only the right side carries the
        /// local-data flag.
        /// </summary>
        public DiffViewEntry CreateAddedReviewEntry(
            MountPoint mount, RevisionInfo revInfo, string path,
            EnumRevisionType dataType, bool bIsLocalData)
        {
            DiffViewEntry entry = new DiffViewEntry();
            entry.Type = EnumCodeReviewEntryType.OnlyRight;
            entry.Path = path;
            entry.Right.Mount = mount;
            entry.Right.DataType = dataType;
            entry.Right.bLocalData = bIsLocalData;
            FillEntryDataFromRev(entry.Right, revInfo);

            return entry;
        }

        /// <summary>
        /// The whole right side is replaced by the xlink data object, so no revision is attached; a
        /// null xlink leaves it empty.
        /// </summary>
        public DiffViewEntry CreateXlinkAddedReviewEntry(MountPoint mount, Xlink xlink, string path)
        {
            DiffViewEntry entry = new DiffViewEntry();
            entry.Path = path;
            entry.Type = EnumCodeReviewEntryType.OnlyRight;
            entry.Right = GetEntryDataFromXlink(mount, xlink);

            return entry;
        }

        /// <summary>
        /// The left side carries the removed revision; no local-data flag is set, since there is no
        /// local right side.
        /// </summary>
        public DiffViewEntry CreateDeletedReviewEntry(
            MountPoint mount, RevisionInfo revInfo, string path, EnumRevisionType dataType)
        {
            DiffViewEntry entry = new DiffViewEntry();
            entry.Type = EnumCodeReviewEntryType.OnlyLeft;
            entry.Path = path;
            entry.Left.Mount = mount;
            entry.Left.DataType = dataType;
            FillEntryDataFromRev(entry.Left, revInfo);

            return entry;
        }

        public DiffViewEntry CreateXlinkDeletedReviewEntry(MountPoint mount, Xlink xlink, string path)
        {
            DiffViewEntry entry = new DiffViewEntry();
            entry.Path = path;
            entry.Type = EnumCodeReviewEntryType.OnlyLeft;
            entry.Left = GetEntryDataFromXlink(mount, xlink);

            return entry;
        }

        /// <summary>
        /// Both sides share mount and data type, but only the right one gets the local-data flag.
        /// The type is computed after both revisions are filled, so equal hashes give Equals.
        /// </summary>
        public DiffViewEntry CreateChangedReviewEntry(
            MountPoint mount, RevisionInfo revInfo, RevisionInfo baseRevInfo,
            string path, EnumRevisionType dataType, bool bIsLocalData)
        {
            DiffViewEntry entry = new DiffViewEntry();
            entry.Path = path;
            entry.Right.Mount = mount;
            entry.Right.DataType = dataType;
            entry.Right.bLocalData = bIsLocalData;
            entry.Left.Mount = mount;
            entry.Left.DataType = dataType;

            FillEntryDataFromRev(entry.Right, revInfo);
            FillEntryDataFromRev(entry.Left, baseRevInfo);

            CalculateTypeFromContent(entry);
            return entry;
        }

        /// <summary>
        /// The protections are set after the base entry already has its type, so the type is
        /// computed again. For example, equal hashes with baseFsProt 1 and fsProt 2 turn Equals
        /// into Different.
        /// </summary>
        public DiffViewEntry CreateChangedWithFsProtReviewEntry(
            MountPoint mount, RevisionInfo revInfo, RevisionInfo baseRevInfo,
            int fsProt, int baseFsProt, string path, EnumRevisionType dataType,
            bool bIsLocalData)
        {
            DiffViewEntry entry = CreateChangedReviewEntry(mount,
                revInfo, baseRevInfo, path, dataType, bIsLocalData);

            entry.Left.FsProtection = baseFsProt;
            entry.Right.FsProtection = fsProt;

            CalculateTypeFromContent(entry);
            return entry;
        }

        /// <summary>
        /// Both sides become xlink data; with equal protection, the type depends only on whether
        /// the generated xlink text differs.
        /// </summary>
        public DiffViewEntry CreateXlinkChangedReviewEntry(
            MountPoint mount, Xlink xlink, Xlink baseXlink, string path)
        {
            DiffViewEntry entry = new DiffViewEntry();
            entry.Path = path;
            entry.Right = GetEntryDataFromXlink(mount, xlink);
            entry.Left = GetEntryDataFromXlink(mount, baseXlink);

            CalculateTypeFromContent(entry);
            return entry;
        }

        public DiffViewEntry CreateXlinkChangedWithFsProtReviewEntry(
            MountPoint mount, Xlink xlink, Xlink baseXlink, int fsProt,
            int baseFsProt, string path)
        {
            DiffViewEntry entry = CreateXlinkChangedReviewEntry(mount, xlink, baseXlink, path);

            entry.Left.FsProtection = baseFsProt;
            entry.Right.FsProtection = fsProt;

            CalculateTypeFromContent(entry);
            return entry;
        }

        /// <summary>
        /// Moved-only entries are always OnlyRight, whatever the content; the source path is kept
        /// in MovedFromPath.
        /// </summary>
        public MovedCodeReviewEntry CreateMovedReviewEntry(
            MountPoint mount, RevisionInfo revInfo, string dstPath,
            string srcPath, EnumRevisionType dataType)
        {
            MovedCodeReviewEntry entry = new MovedCodeReviewEntry();
            entry.Type = EnumCodeReviewEntryType.OnlyRight;
            entry.Path = dstPath;
            entry.MovedFromPath = srcPath;
            entry.Right.Mount = mount;
            entry.Right.DataType = dataType;
            FillEntryDataFromRev(entry.Right, revInfo);

            return entry;
        }

        /// <summary>
        /// With a base revision the type is computed like a change, so a move with identical hashes
        /// is Equals and one with edited content is Different.
        /// </summary>
        public MovedCodeReviewEntry CreateMovedWithBaseRevReviewEntry(
            MountPoint mount, RevisionInfo revInfo, RevisionInfo baseRev, string dstPath,
            string srcPath, EnumRevisionType dataType)
        {
            MovedCodeReviewEntry entry = new MovedCodeReviewEntry();
            entry.Path = dstPath;
            entry.MovedFromPath = srcPath;
            entry.Right.Mount = mount;
            entry.Right.DataType = dataType;
            entry.Left.Mount = mount;
            entry.Left.DataType = dataType;

            FillEntryDataFromRev(entry.Right, revInfo);
            FillEntryDataFromRev(entry.Left, baseRev);

            CalculateTypeFromContent(entry);
            return entry;
        }

        /// <summary>
        /// Public and static so callers can recompute the type after changing a side, as the
        /// protection variants do.
        /// </summary>
        public static void CalculateTypeFromContent(DiffViewEntry entry)
        {
            if (HasFsChanges(entry) || HasContentChanges(entry))
            {
                entry.Type = EnumCodeReviewEntryType.Different;
            }
            else
            {
                entry.Type = EnumCodeReviewEntryType.Equals;
            }
        }

        /// <summary>
        /// Returns a CodeReviewXlinkData object with the xlink information needed to download it
        /// afterwards.
        /// </summary>
        CodeReviewXlinkData GetEntryDataFromXlink(MountPoint mount, Xlink xlink)
        {
            CodeReviewXlinkData xlinkData = new CodeReviewXlinkData();

            // A null xlink gives an empty object with no GUID, data or mount; against a non-null
            // xlink its null data compares as different.
            if (xlink == null)
                return xlinkData;

            xlinkData.XlinkGUID = xlink.GUID;
            xlinkData.XlinkData = mXlinkDataGenerator.GetXlinkData(mount.RepSpec, xlink);
            xlinkData.Mount = mount;

            return xlinkData;
        }

        /// <summary>
        /// Revision is assigned even when null so the side is explicitly empty; owner and revision
        /// text are filled only for a real revision.
        /// </summary>
        static void FillEntryDataFromRev(CodeReviewData data, RevisionInfo revInfo)
        {
            data.Revision = revInfo;

            if (revInfo == null)
                return;

            data.Owner = GetNameFromSEID(data.RepositorySpec.Server, revInfo.Owner);
            data.RevSpec = revInfo.ChangesetToString();
        }

        static string GetNameFromSEID(string server, SEID seid)
        {
            return UserInfo.Get().GetNameFromSeidOnServer(server, seid);
        }

        /// <summary>
        /// A missing side never counts as a protection change.
        /// </summary>
        static bool HasFsChanges(DiffViewEntry entry)
        {
            if (entry.Left != null && entry.Right != null &&
                entry.Left.FsProtection != entry.Right.FsProtection)
                return true;

            return false;
        }

        /// <summary>
        /// Hashes are compared only when both sides hold revisions; otherwise both sides must be
        /// xlink data, whose texts are compared with object.Equals, so two nulls count as equal.
        /// </summary>
        static bool HasContentChanges(DiffViewEntry entry)
        {
            if (entry.Left != null && entry.Right != null &&
                entry.Left.Revision != null && entry.Right.Revision != null &&
                !entry.Left.Revision.Hash.Equals(entry.Right.Revision.Hash))
                return true;

            CodeReviewXlinkData leftXlink = entry.Left as CodeReviewXlinkData;
            CodeReviewXlinkData rightXlink = entry.Right as CodeReviewXlinkData;
            if (leftXlink != null && rightXlink != null &&
                !object.Equals(leftXlink.XlinkData, rightXlink.XlinkData))
                return true;

            return false;
        }

        HumanReadableXlinkDataGenerator mXlinkDataGenerator;
    }
}
