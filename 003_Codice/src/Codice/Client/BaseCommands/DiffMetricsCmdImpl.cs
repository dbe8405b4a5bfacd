/*
 * Counts added, removed and replaced differences between two files. Each argument is either a
 * local file path or, when it contains '#', a revision spec. A revision spec is resolved on the
 * server and downloaded into a temporary file. The two resulting paths go to
 * FileDiff.CalculateTextDifferences with the chosen comparison method and encoding, and the counts
 * come back in a DiffMetricsData.
 */
using System;
using System.Text;

using Codice.CM.Common;
using Codice.CM.Client.Differences;
using Codice.Client.Commands;
using Codice.Client.Common;

namespace Codice.Client.BaseCommands
{
    public class DiffMetricsCmdImpl : CmdImpl
    {
        public DiffMetricsCmdImpl(ICmdNotifier notifier) :
            base(notifier)
        {
        }

        /// <summary>
        /// Both sides are obtained before any diff runs, so a bad second spec fails after the first
        /// revision may already have been downloaded.
        /// </summary>
        public DiffMetricsData ObtainDiffMetricsFromSpecs(
            string filespec1,
            string filespec2,
            ComparisonMethodTypes comparisonMethod,
            Encoding encoding,
            IUnityOrgResolver unityOrgResolver)
        {
            string sourcePath = ObtainFile(filespec1, unityOrgResolver);
            string destinationPath = ObtainFile(filespec2, unityOrgResolver);

            return ObtainDiffMetricsFromFiles(sourcePath, destinationPath, comparisonMethod, encoding);
        }

        /// <summary>
        /// Each difference adds one to a single counter: Added to Added, Removed to Deleted,
        /// Replaced to Changed. Other types are not counted. E.g. two added blocks and one replaced
        /// block give Added 2, Changed 1, Deleted 0.
        /// </summary>
        public static DiffMetricsData ObtainDiffMetricsFromFiles(
            string fileName1,
            string fileName2,
            ComparisonMethodTypes comparisonMethod,
            Encoding encoding)
        {
            DiffCollection diffCollection = FileDiff.CalculateTextDifferences(
                fileName1, fileName2, comparisonMethod, encoding);
            var diffMetricsData = new DiffMetricsData();
            // A null collection or one with no differences returns the DiffMetricsData as
            // constructed.
            if (diffCollection == null || diffCollection.Count == 0)
                return diffMetricsData;
            foreach (ItemDiff diffItem in diffCollection)
            {
                switch (diffItem.DiffType)
                {
                    case DifferenceType.Added:
                        diffMetricsData.Added++;
                        break;
                    case DifferenceType.Removed:
                        diffMetricsData.Deleted++;
                        break;
                    case DifferenceType.Replaced:
                        diffMetricsData.Changed++;
                        break;
                }
            }
            return diffMetricsData;
        }

        string ObtainFile(string filespec, IUnityOrgResolver unityOrgResolver)
        {
            // Any '#' marks the argument as a revision spec, so a local path containing '#' is
            // treated the same way.
            if (filespec.IndexOf("#") > -1)
            {
                SpecGenerator specGenerator = new SpecGenerator();
                BaseRevSpec revSpec = specGenerator.GenRevSpec(false, filespec, unityOrgResolver);

                // A spec that cannot be parsed is reported through ExceptIncorrectSpec with the
                // original text.
                if (revSpec == null)
                {
                    specGenerator.ExceptIncorrectSpec(filespec);
                }

                string destPath;

                // For a path-based spec, the temporary file keeps the extension of the revision's
                // path; any other spec kind gets "diff" instead.
                if (revSpec is PathUserRevSpec)
                    destPath = BaseServices.GetTmpFilePathWithExtension(
                        System.IO.Path.GetExtension(((PathUserRevSpec) revSpec).path));
                else
                    destPath = BaseServices.GetTmpFilePathWithExtension("diff");

                SpecResolver specResolver = new SpecResolver();
                RevisionInfo revInfo = specResolver.GetObjectInfoFromSpec(revSpec) as RevisionInfo;

                // The spec must resolve to a revision; any other object kind, or nothing, raises
                // REVISION_CANT_BE_FOUND.
                if (revInfo == null)
                {
                    throw new CmException("REVISION_CANT_BE_FOUND", filespec);
                }

                Download.FileDownloader fileDownloader = new Download.FileDownloader(
                    ClientConfig.Get().GetDownloadPoolSize(), false, true, null);

                // Download only queues the revision for the target path. DownloadAll then performs
                // the download, and the downloaded file list confirms that data arrived.
                fileDownloader.Download(revSpec.repSpec.Server, revInfo.RepId,
                    revInfo.Id, revInfo.Size, revInfo.Hash, revInfo.Type, destPath,
                    Common.CmConnection.Get().GetItemHandler(revSpec.repSpec.Server));

                fileDownloader.DownloadAll();

                if (fileDownloader.GetDownloadedFiles() == null || fileDownloader.GetDownloadedFiles().Count == 0)
                    throw new Common.CmClientException("REVDATANOTFOUND_FOR_SPEC");

                return destPath;
            }

            // Directory paths are rejected with DMNOTAVAILABLE_WITH_DIR; any other plain path is
            // returned unchanged, without checking that it exists.
            if (System.IO.Directory.Exists(filespec))
            {
                throw new Common.CmClientException("DMNOTAVAILABLE_WITH_DIR");
            }

            return filespec;
        }
    }
}
