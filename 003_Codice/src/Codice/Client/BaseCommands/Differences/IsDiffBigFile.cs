/*
 * Decides whether a side's revision should use big file handling. Local data, sides with no
 * revision and binary types the diff can't preview never do; for anything else the checker decides
 * from the extension and the revision size.
 */
using Codice.CM.Common;

using Codice.CM.Client.Differences;

namespace Codice.Client.BaseCommands.Differences
{
    public static class IsDiffBigFile
    {
        public static bool Check(
            CodeReviewData entryData,
            string extension,
            IBigFileChecker bigFileChecker,
            IPreviewGeneratorFactory previewGeneratorFactory)
        {
            if (entryData.bLocalData)
                return false;

            if (entryData.Revision == null)
                return false;

            if (IsDiffUnsuportedBinType.Check(
                previewGeneratorFactory, entryData.DataType, extension))
                return false;

            return bigFileChecker.IsBigFile(extension, entryData.Revision.Size);
        }
    }
}
