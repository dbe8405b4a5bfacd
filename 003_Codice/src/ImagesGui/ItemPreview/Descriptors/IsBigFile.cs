/*
 * Reports whether a descriptor's item exceeds a size limit. It checks the recorded revision size
 * for repository-backed descriptors and then the on-disk length of the file source.
 */
using System.IO;

using Codice.Client.Common;

namespace ImagesGui.ItemPreview.Descriptors
{
    public static class IsBigFile
    {
        public static bool Check(PreviewDescriptor descriptor, long maxSizeForPreviewDownloading)
        {
            if (descriptor is RevisionInfoPreviewDescriptor &&
                ((RevisionInfoPreviewDescriptor)descriptor).Size > maxSizeForPreviewDownloading)
            {
                return true;
            }

            // A file source that does not exist is not counted as big, and a size equal to the
            // limit is not big either.
            if (File.Exists(descriptor.FileSource) &&
                new FileInfo(descriptor.FileSource).Length > maxSizeForPreviewDownloading)
            {
                return true;
            }

            return false;
        }
    }
}
