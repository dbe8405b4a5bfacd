/*
 * True only for binary revisions whose extension is not an image format the diff can preview;
 * IsDiffBigFile uses this to keep such revisions out of big file handling.
 */
using Codice.CM.Common;

namespace Codice.Client.BaseCommands.Differences
{
    public static class IsDiffUnsuportedBinType
    {
        public static bool Check(
            IPreviewGeneratorFactory previewGeneratorFactory,
            EnumRevisionType dataType,
            string ext)
        {
            return dataType == EnumRevisionType.enBinaryFile &&
                !SupportedImageDiffFormats.IsSupportedExtension(ext,
                    previewGeneratorFactory);
        }
    }
}
