/*
 * Base class for preview generators. Subclasses list the extensions they handle and produce normal
 * or full-size previews, while the extension matching is shared here.
 */
using ImagesGui.ItemPreview.DataStore;
using ImagesGui.ItemPreview.Readers;

namespace ImagesGui.ItemPreview.PreviewGenerators
{
    public abstract class BasePreviewGenerator<T> : IPreviewGenerator<T>
    {
        public virtual bool SupportsExtension(string fileExtension)
        {
            // A null extension or a null list both mean the extension is not supported.
            if (fileExtension == null)
                return false;

            string[] supportedExtensions = GetSupportedExtensions();

            if (supportedExtensions == null)
                return false;

            foreach (string extension in supportedExtensions)
            {
                string currentExtension = extension;

                // Listed extensions may omit the dot. For example, "jpg" is compared as ".jpg".
                if (!extension.StartsWith("."))
                    currentExtension = "." + extension;

                // The comparison ignores case, so ".PNG" matches a listed "png".
                if (fileExtension.ToUpper() == currentExtension.ToUpper())
                    return true;
            }

            return false;
        }

        protected abstract string[] GetSupportedExtensions();

        public abstract Preview<T> GenerateFullSizePreview(
            string fileName,
            bool isDirectory,
            FilePropertiesReader propReader,
            PreviewSpec previewSpec);

        public abstract Preview<T> GeneratePreview(
            string fileName,
            bool isDirectory,
            FilePropertiesReader propReader,
            PreviewSpec previewSpec);
    }
}
