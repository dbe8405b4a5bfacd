/*
 * Downloads the data of given revisions into local files. Directory revisions are written at once
 * as a text listing of their children. All other revisions are queued on a FileDownloader and
 * fetched together at the end. DownloadRevisionDatas drives the loop, sending directories to
 * WriteDirectoryRevisionData and everything else to DownloadRevisionToFile. Both setters take
 * effect only if called before downloading, because their flags are read as each file is queued or
 * each listing line is printed.
 */
using System;
using System.Collections;
using System.IO;

using Codice.Client.BaseCommands.Download;
using Codice.Client.Common;
using Codice.CM.Interfaces;
using Codice.CM.Common;
using Codice.CM.Common.Tree;

namespace Codice.Client.BaseCommands
{
    public class GetFileCmdImpl : CmdImpl
    {
        public GetFileCmdImpl(Commands.ICmdNotifier notifier) : base(notifier)
        {
        }

        public void SetIsOnDebugMode(bool hasDebug)
        {
            mIsOnDebugMode = hasDebug;
        }

        public void SetSaveSymlinkContentToFile(bool val)
        {
            mSaveSymlinkContentToFile = val;
        }

        /// <summary>
        /// repSpecs and outputFiles are indexed in step with revInfos, so each must hold at least
        /// revInfos.Length entries. A null revision or spec skips that slot. The returned list
        /// comes from the downloader, so directory listings never appear in it.
        /// </summary>
        public IList DownloadRevisionDatas(
            RepositorySpec[] repSpecs,
            RevisionInfo[] revInfos,
            string[] outputFiles)
        {
            FileDownloader downloader = new FileDownloader(
                ClientConfig.Get().GetDownloadPoolSize(), false, true, null);

            for(int i = 0; i < revInfos.Length; ++i)
            {
                RepositorySpec repSpec = repSpecs[i];
                RevisionInfo revInfo = revInfos[i];
                if(revInfo == null || repSpec == null)
                    continue;

                if (revInfo.Type == Codice.CM.Common.EnumRevisionType.enDirectory)
                {
                    ChildItem[] childItems = RevisionDataHandler.GetDirectoryRevisionData(
                        CmConnection.Get().GetItemHandler(repSpec.Server),
                        revInfo.RepId,
                        revInfo.Id);

                    WriteDirectoryRevisionData(childItems, outputFiles[i]);
                    continue;
                }

                DownloadRevisionToFile(downloader, CmConnection.Get().GetItemHandler(repSpec.Server),    
                    repSpec.Server, revInfo, outputFiles[i]);
            }
            // Queued files are fetched only here, after the loop; directory listings are already
            // on disk by this point.
            downloader.DownloadAll();
            return downloader.GetDownloadedFileInfos();
        }

        public void DownloadRevisionToFile(
            FileDownloader downloader,
            IItemHandler itemHandler,
            string server,
            RevisionInfo revInfo,
            string outputFile)
        {
            // For a checked-out revision the parent id is requested instead of its own id. Whether
            // the output file exists is checked now, when the file is queued, not when it is
            // downloaded.
            DownloadFileInfo downloadFileInfo = new DownloadFileInfo(
                server,
                revInfo.RepId,
                revInfo.CheckedOut ? revInfo.ParentId : revInfo.Id,
                revInfo.Size,
                revInfo.Hash,
                revInfo.Type,
                false,
                outputFile,
                BaseServices.FileExists(outputFile));

            downloadFileInfo.bWriteSymlinkContentToFile = mSaveSymlinkContentToFile;

            downloader.Download(
                server, revInfo.RepId, downloadFileInfo, itemHandler);
        }

        void WriteDirectoryRevisionData(ChildItem[] children, string dstfile)
        {
            // With null children no file is created, but an empty array still creates an empty
            // file.
            if(children == null)
                return;

            StreamWriter streamWriter = new StreamWriter(dstfile);
            try
            {
                for (int i = 0; i < children.Length; ++i)
                {
                    // Entries are separated by line breaks with none after the last, so children
                    // a, b and c give "a", newline, "b", newline, "c".
                    if(i > 0)
                        streamWriter.WriteLine(string.Empty);

                    ChildItem childItem = children[i];
                    // A FileRevisionId of -1 marks an xlink child, which is written as its xlink
                    // spec instead of by name.
                    bool itemIsNotXlink = childItem.FileRevisionId != -1;
                    if (itemIsNotXlink)
                    {
                        streamWriter.Write(PrintChildrenItem(childItem));
                        continue;
                    }

                    Xlink xlink = ChildXlink.GetXlink(childItem);
                    streamWriter.Write(XlinkSpecGenerator.GetSpec(xlink));
                }
            }
            finally
            {
                streamWriter.Close();
            }
        }

        string PrintChildrenItem(ChildItem ci)
        {
            string name = ci.Name;
            // In debug mode a child with FileRevisionId 42 and name a.txt prints as "42 a.txt "
            // followed by its ItemFSProtection.
            if (mIsOnDebugMode)
            {
                name = string.Format("{0} {1} {2}", ci.FileRevisionId,
                    ci.Name, ci.ItemFSProtection);
            }
            return name;
        }

        bool mIsOnDebugMode;
        bool mSaveSymlinkContentToFile;
    }
}
