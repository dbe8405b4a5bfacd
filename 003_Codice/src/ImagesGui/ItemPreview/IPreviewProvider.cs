/*
 * Contract that exposes a descriptor data store and receives each generated preview together with
 * its descriptor.
 */
using ImagesGui.ItemPreview.DataStore;
using ImagesGui.ItemPreview.Descriptors;

namespace ImagesGui.ItemPreview
{
    public interface IPreviewProvider<T>
    {
        PreviewDescriptorDataStore DataStore { get; }

        void OnPreviewGenerated(PreviewDescriptor descriptor, Preview<T> preview);
    }
}
