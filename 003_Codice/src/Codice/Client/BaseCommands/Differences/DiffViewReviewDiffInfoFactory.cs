/*
 * Builds DiffViewerData for a diff viewer from a DiffViewEntry, using a DiffViewManager to obtain
 * the files. For file entries it fills in protections, symbolic names, file paths, encodings,
 * purged flags and, when the right side can be edited, the path to edit. For xlink entries it
 * writes each side's xlink data to a file that is read as Unicode.
 */
using System.IO;
using System.Text;

using Codice.CM.Common;

namespace Codice.Client.BaseCommands.Differences
{
    public static class DiffViewReviewDiffInfoFactory
    {
        public static Codice.CM.Client.Differences.Graphic.DiffViewerData GetFileDiffInfo(
            DiffViewEntry entry,
            DiffViewManager manager,
            Encoding defaultEncoding)
        {
            Codice.CM.Client.Differences.Graphic.DiffViewerData info = new Codice.CM.Client.Differences.Graphic.DiffViewerData();

            info.Extension = Path.GetExtension(entry.Path);

            info.Left.FsProtection = entry.Left.FsProtection;
            info.Right.FsProtection = entry.Right.FsProtection;

            info.Left.SymbolicName = manager.GetSymbolicRevInfo(entry.Left, entry.Path);
            info.Right.SymbolicName = manager.GetSymbolicRevInfo(entry.Right, entry.Path);

            // Must run before the purged flags are copied, because resolving the file paths is
            // what sets bIsPurged on each side.
            FillFiles(entry, info.Extension, manager, info);

            info.Left.Encoding = BaseServices.CalcFileEncoding(info.Left.File, defaultEncoding);
            info.Right.Encoding = BaseServices.CalcFileEncoding(info.Right.File, defaultEncoding);

            info.Left.IsPurged = entry.Left.bIsPurged;
            info.Right.IsPurged = entry.Right.bIsPurged;

            info.GetCloudOrganization =
                () => Codice.Client.Common.EventTracking.GetCloudOrganization.FromRepSpec(entry.RepSpec);

            string pathForEdition;
            bool bIsEditable = manager.IsEditableEntry(entry, out pathForEdition);

            if (!bIsEditable)
                return info;

            // Set before the symbolic name is computed again, because that name is built from the
            // entry data, which now carries the editable flag.
            entry.Right.bEditable = true;
            // When the editable check gives no explicit path, as for local data, the right file
            // itself is edited.
            info.PathForEdition = pathForEdition != null ? pathForEdition : info.Right.File;

            info.Right.SymbolicName = manager.GetSymbolicRevInfo(entry.Right, entry.Path);

            // If there is still no path, the right side reverts to not editable.
            if (info.PathForEdition == null)
                entry.Right.bEditable = false;

            return info;
        }

        public static Codice.CM.Client.Differences.Graphic.DiffViewerData GetXlinkDiffInfo(
            DiffViewEntry entry,
            DiffViewManager manager)
        {
            Codice.CM.Client.Differences.Graphic.DiffViewerData info = new Codice.CM.Client.Differences.Graphic.DiffViewerData();

            string leftFile = manager.GetXlinkData((CodeReviewXlinkData)entry.Left);
            string rightFile = manager.GetXlinkData((CodeReviewXlinkData)entry.Right);

            info.Left.SymbolicName = manager.GetSymbolicRevInfo(entry.Left, entry.Path);
            info.Left.File = leftFile;
            info.Left.Encoding = Encoding.Unicode;

            info.Right.SymbolicName = manager.GetSymbolicRevInfo(entry.Right, entry.Path);
            info.Right.File = rightFile;
            info.Right.Encoding = Encoding.Unicode;

            info.Left.FsProtection = entry.Left.FsProtection;
            info.Right.FsProtection = entry.Right.FsProtection;

            return info;
        }

        static void FillFiles(
            DiffViewEntry entry,
            string extension,
            DiffViewManager manager,
            Codice.CM.Client.Differences.Graphic.DiffViewerData info)
        {
            bool isLeftBigFile = manager.IsBigFileEntry(entry.Left, extension);
            bool isRightBigFile = manager.IsBigFileEntry(entry.Right, extension);

            // With no big file, both sides are downloaded in one batch. Otherwise each side is
            // handled on its own: a big side is queued on the downloader and the other side is
            // fetched right away.
            if (!isLeftBigFile && !isRightBigFile)
            {
                manager.GetEntryRevisionsData(entry, out info.Left.File, out info.Right.File);
                return;
            }

            FillFile(entry.Left, entry.Path,
                isLeftBigFile, manager, info.Left);

            FillFile(entry.Right, entry.Path,
                isRightBigFile, manager, info.Right);
        }

        /// <summary>
        /// A big side gets no File here; the entry data is handed to the big file downloader, which
        /// fills it in.
        /// </summary>
        static void FillFile(
            CodeReviewData reviewData,
            string path,
            bool bIsBigFile,
            DiffViewManager manager,
            Codice.CM.Client.Differences.Graphic.EntryData entry)
        {
            if (bIsBigFile)
            {
                manager.AddBigFileEntry(
                    entry,
                    reviewData.RepositorySpec,
                    reviewData.Revision,
                    path);
                return;
            }

            entry.File = manager.GetRevisionData(reviewData, path);
        }
    }
}
