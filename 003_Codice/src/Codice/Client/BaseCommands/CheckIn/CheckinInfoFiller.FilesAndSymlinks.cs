using Codice.Client.Commands;
using Codice.Client.Commands.CheckIn;
using Codice.Client.Commands.Tree;
using Codice.Client.Common;
using Codice.CM.Common;

namespace Codice.Client.BaseCommands.CheckIn
{
    /// <summary>
    /// The check-in data of the files and symlinks of the changed tree: size, protection, date
    /// and, when it can be had without uploading, the content hash.
    /// </summary>
    internal static partial class CheckinInfoFiller
    {
        static void FillSymlinkCheckinData(
            TreeChangedNode chgNode, FsNode fsNode, string fsPath, bool bIsVfs)
        {
            ClientCheckinItemData checkinData = BuildItemCheckinData(chgNode, fsNode);
            checkinData.bLink = true;

            BaseServices.Symlink.CalcInfoForUpload(
                fsPath,
                bIsVfs,
                chgNode.RevInfo.Hash.HashAlgorithm,
                out checkinData.Size,
                out checkinData.Hash);
        }

        static void FillFileCheckinData(
            TreeChangedNode chgNode,
            FsNode fsNode,
            string fsPath,
            WorkspaceInfo wkInfo,
            EolConversionFilter eolFilter,
            IWorkspaceTreeHandler wkTreeHandler)
        {
            ClientCheckinItemData checkinData = BuildItemCheckinData(chgNode, fsNode);
            checkinData.bFile = true;
            checkinData.Size = fsNode.Size;

            // Added files, and files whose line endings differ on disk from the stored content,
            // get their hash while they are uploaded.
            if (chgNode.Added ||
                eolFilter.GetEolConversionForExtension(fsPath) != EolConversion.None)
                return;

            // The hash recorded for the workspace copy still holds while the file on disk has
            // not changed since.
            FileLocalInfo wkLocalInfo = GetWorkspaceLocalInfo(wkInfo, fsPath, wkTreeHandler);

            if (wkLocalInfo != null && !ChangedFileChecker.IsChangedFsNode(
                    wkLocalInfo, fsPath, fsNode, wkInfo.IsDynamic, false))
            {
                checkinData.Hash = wkLocalInfo.Hash;
                return;
            }

            checkinData.Hash = BaseServices.CalcFileHashInfo(
                fsPath, wkInfo.IsDynamic, chgNode.RevInfo.Hash.HashAlgorithm);
        }

        static ClientCheckinItemData BuildItemCheckinData(
            TreeChangedNode chgNode, FsNode fsNode)
        {
            ClientCheckinItemData checkinData = new ClientCheckinItemData();
            chgNode.CheckinData = checkinData;

            checkinData.Type = chgNode.RevInfo.Type;
            checkinData.ItemFSProtection = GetItemFsProtection(chgNode, fsNode);
            checkinData.UtcLocalFileTimeTicks = (ulong)fsNode.LastModifiedUtc.Ticks;

            return checkinData;
        }
    }
}
