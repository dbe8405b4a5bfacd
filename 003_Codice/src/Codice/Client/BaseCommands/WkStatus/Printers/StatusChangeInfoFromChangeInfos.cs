/*
 * Converts ChangeInfo items into StatusChangeInfo rows for printing. GetList picks one of two
 * builders for the whole group. The moved builder fills old and new paths, a combined old-to-new
 * path and, for purely local moves, a similarity percentage. The general builder fills the verbose
 * status with merge info appended, plus last-modified data. Both builders fill short type codes,
 * printable paths from PendingChangesPathToPrint and sizes from ChangeInfoPrinter.
 */
using System.Collections.Generic;

using Codice.Client.Common;
using Codice.CM.Common;

namespace Codice.Client.BaseCommands.WkStatus.Printers
{
    public static class StatusChangeInfoFromChangeInfos
    {
        public static List<StatusChangeInfo> GetList(
            string wkPath,
            List<ChangeInfo> changes,
            WorkspaceStatusPrinterParams printerParams,
            ChangesMergesSearcher mergesSearcher,
            ChangeTypes groupAllowedTypes)
        {
            List<StatusChangeInfo> list = new List<StatusChangeInfo>();

            foreach (ChangeInfo change in changes)
            {
                StatusChangeInfo statusChangeInfo = null;

                // The choice depends on the group's allowed types, not on each change, so every
                // row of one group is built the same way.
                if (Codice.CM.Common.ChangeTypesClassifier.IsInMovedCategory(groupAllowedTypes))
                    statusChangeInfo = GetOneForMoved(
                        change, wkPath, printerParams, mergesSearcher, groupAllowedTypes);
                else
                    statusChangeInfo = GetOne(
                        change, wkPath, printerParams, mergesSearcher, groupAllowedTypes);

                list.Add(statusChangeInfo);
            }

            return list;
        }

        public static StatusChangeInfo GetOne(ChangeInfo change,
            string wkPath,
            WorkspaceStatusPrinterParams printerParams,
            ChangesMergesSearcher mergesSearcher,
            ChangeTypes groupAllowedTypes)
        {
            StatusChangeInfo statusChangeInfo = new StatusChangeInfo();

            statusChangeInfo.Type = GetShortChangeTypeName(change.ChangeTypes);
            statusChangeInfo.TypeVerbose = change.GetStatusStrFromChangedType(printerParams.CheckedForChanged);
            statusChangeInfo.Path = PendingChangesPathToPrint.Get(change.Path, wkPath, printerParams);
            statusChangeInfo.MergesInfo = GetChangeMergesInTextFormat.Get(change, mergesSearcher, groupAllowedTypes);
            // Merge info is appended to the verbose status here. The moved builder appends it to
            // the old-to-new path instead.
            if (statusChangeInfo.MergesInfo != string.Empty)
                statusChangeInfo.TypeVerbose += statusChangeInfo.MergesInfo;
            statusChangeInfo.PrintableSize = ChangeInfoPrinter.GetSizeString(change);
            statusChangeInfo.Size = ChangeInfoPrinter.GetSize(change);
            statusChangeInfo.PrintableLastModified = ChangeInfoPrinter.GetLastModifiedString(change);
            statusChangeInfo.LastModified = ChangeInfoPrinter.GetLastWriteTime(change);
            statusChangeInfo.RevisionType = change.DataType;

            return statusChangeInfo;
        }

        public static StatusChangeInfo GetOneForMoved(ChangeInfo change,
            string wkPath,
            WorkspaceStatusPrinterParams printerParams,
            ChangesMergesSearcher mergesSeacher,
            ChangeTypes groupAllowedTypes)
        {
            StatusChangeInfo statusChangeInfo = new StatusChangeInfo();

            statusChangeInfo.Type = GetShortChangeTypeNameForMoved(change.ChangeTypes);
            statusChangeInfo.TypeVerbose = change.GetStatusStrFromChangedType(printerParams.CheckedForChanged);
            statusChangeInfo.Path = PendingChangesPathToPrint.Get(change.Path, wkPath, printerParams);
            statusChangeInfo.OldPath = PendingChangesPathToPrint.Get(change.OldPath, wkPath, printerParams);
            statusChangeInfo.MergesInfo = GetChangeMergesInTextFormat.Get(change, mergesSeacher, groupAllowedTypes);
            // Produces text such as "a.txt -> b.txt" followed by the merge suffix, which already
            // carries its own leading space.
            statusChangeInfo.PrintableMovedPath = GetMovedPathString(
                PendingChangesPathToPrint.Get(change.OldPath, wkPath, printerParams),
                statusChangeInfo.Path,
                statusChangeInfo.MergesInfo);
            statusChangeInfo.SimilarityPerUnit = change.SimilarityPerUnit;

            // This is an equality test, not a flag test. A similarity text is set only when
            // LocallyMoved is the only type, and stays empty otherwise. Example: 0.856 prints as
            // "86%".
            if (change.ChangeTypes == ChangeTypes.LocallyMoved)
                statusChangeInfo.Similarity = GetSimilarityString(change.SimilarityPerUnit);

            // Moved rows get no last-modified data: PrintableLastModified stays empty and
            // LastModified keeps its default value.
            statusChangeInfo.PrintableSize = ChangeInfoPrinter.GetSizeString(change);
            statusChangeInfo.Size = ChangeInfoPrinter.GetSize(change);
            statusChangeInfo.RevisionType = change.DataType;

            return statusChangeInfo;
        }

        static string GetMovedPathString(string oldPath, string newPath, string mergeInfo)
        {
            return string.Format("{0} -> {1}{2}", oldPath, newPath, mergeInfo);
        }

        static string GetSimilarityString(double similarityPerUnit)
        {
            return string.Format("{0:0%}", similarityPerUnit);
        }

        /// <summary>
        /// Returns a short code, testing in priority order: deleted (LD when LocallyDeleted is set,
        /// else DE), added, ignored, private, changed or checked out, replaced, copied, directory
        /// with changes, and finally "--". Example: Added together with Copied gives "AD", because
        /// the added test comes first.
        /// </summary>
        static string GetShortChangeTypeName(ChangeTypes types)
        {
            if (ChangeTypesOperator.ContainsAny(types,
                    ChangeTypes.Deleted | ChangeTypes.LocallyDeleted))
            {
                if (ChangeTypesOperator.AreAllSet(types, ChangeTypes.LocallyDeleted))
                    return "LD";
                return "DE";
            }

            if (ChangeTypesOperator.AreAllSet(types, ChangeTypes.Added))
                return "AD";

            if (ChangeTypesOperator.AreAllSet(types, ChangeTypes.Ignored))
                return "IG";

            if (ChangeTypesOperator.AreAllSet(types, ChangeTypes.Private))
                return "PR";

            if (ChangeTypesOperator.ContainsAny(types,
                ChangeTypes.Changed | ChangeTypes.CheckedOut))
            {
                return GetShortModifiedTypeName(types);
            }

            if (ChangeTypesOperator.AreAllSet(types, ChangeTypes.Replaced))
                return "RP";

            if (ChangeTypesOperator.AreAllSet(types, ChangeTypes.Copied))
                return "CP";

            if (ChangeTypesOperator.AreAllSet(types, ChangeTypes.DirWithChanges))
                return "DC";

            return "--";
        }

        /// <summary>
        /// CheckedOut without Changed gives CO plus copy and replace suffixes. Changed without
        /// CheckedOut gives CH plus CP, RP, CL and HC suffixes. Both together give CO+CH plus CP,
        /// RP and CL. Example: Changed, CheckedOut and Cloaked yield "CO+CH+CL".
        /// </summary>
        static string GetShortModifiedTypeName(ChangeTypes types)
        {
            if (!ChangeTypesOperator.AreAllSet(types, ChangeTypes.Changed))
                return AppendCopiedReplacedStatus("CO", types);

            if (!ChangeTypesOperator.AreAllSet(types, ChangeTypes.CheckedOut))
            {
                return AppendCloakedAndHiddenChangedStatus(AppendCopiedReplacedStatus("CH", types), types);
            }

            return AppendCloakedStatus(AppendCopiedReplacedStatus("CO+CH", types), types);
        }

        /// <summary>
        /// LocallyMoved wins over Moved, so a change with both reads "LM". A change with neither
        /// reads "--".
        /// </summary>
        static string GetShortChangeTypeNameForMoved(ChangeTypes types)
        {
            if (!ChangeTypesOperator.ContainsAny(types,
                    ChangeTypes.LocallyMoved | ChangeTypes.Moved))
            {
                return "--";
            }

            if (ChangeTypesOperator.AreAllSet(types, ChangeTypes.LocallyMoved))
                return "LM";

            return "MV";
        }

        /// <summary>
        /// Suffixes always come in the order CP then RP, so Copied together with Replaced adds
        /// "+CP+RP".
        /// </summary>
        static string AppendCopiedReplacedStatus(string baseStatus, ChangeTypes changeTypes)
        {
            if (ChangeTypesOperator.AreAllSet(changeTypes, ChangeTypes.Copied))
            {
                baseStatus += "+CP";
            }

            if (ChangeTypesOperator.AreAllSet(changeTypes, ChangeTypes.Replaced))
            {
                baseStatus += "+RP";
            }

            return baseStatus;
        }

        static string AppendCloakedStatus(string baseStatus, ChangeTypes changeTypes)
        {
            if (!ChangeTypesOperator.AreAllSet(changeTypes, ChangeTypes.Cloaked))
                return baseStatus;

            return baseStatus + "+CL";
        }

        /// <summary>
        /// CL is appended before HC, giving for example "CH+CL+HC".
        /// </summary>
        static string AppendCloakedAndHiddenChangedStatus(string baseStatus, ChangeTypes changeTypes)
        {
            baseStatus = AppendCloakedStatus(baseStatus, changeTypes);

            if (!ChangeTypesOperator.AreAllSet(changeTypes, ChangeTypes.HiddenChanged))
                return baseStatus;

            return baseStatus + "+HC";
        }
    }
}
