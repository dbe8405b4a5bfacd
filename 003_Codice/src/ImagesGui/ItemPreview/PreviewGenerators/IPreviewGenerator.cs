/*
 * Contract for preview generators over image type T: SupportsExtension says whether a file
 * extension is handled, and the two Generate methods give a full-size or a spec-shaped preview.
 */
using ImagesGui.ItemPreview.DataStore;
using ImagesGui.ItemPreview.Readers;

namespace ImagesGui.ItemPreview.PreviewGenerators
{
    public interface IPreviewGenerator<T>
    {
        bool SupportsExtension(string fileExtension);

        Preview<T> GenerateFullSizePreview(
            string fileName,
            bool isDirectory,
            FilePropertiesReader propReader,
            PreviewSpec previewSpec);

        Preview<T> GeneratePreview(
            string fileName,
            bool isDirectory,
            FilePropertiesReader propReader,
            PreviewSpec previewSpec);
    }
}
