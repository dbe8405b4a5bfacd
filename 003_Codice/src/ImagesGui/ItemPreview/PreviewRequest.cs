/*
 * Runs one preview generation on a pool thread. The worker reads the preview spec from the
 * provider's data store and has the descriptor write its source to disk within the configured
 * maximum preview size. It then hands that file to the generator. Whatever happens, the descriptor
 * is disposed afterwards to remove any temp copy. The provider is then called back with the
 * preview, with an error preview carrying the exception message, or with null when there was no
 * file source.
 */
using System;
using Codice;
using Codice.Client.Common;
using Codice.Client.Common.Threading;
using Codice.LogWrapper;
using Codice.Utils;

using ImagesGui.ItemPreview.Descriptors;
using ImagesGui.ItemPreview.PreviewGenerators;

namespace ImagesGui.ItemPreview
{
    public class PreviewRequest<T>
    {
        private static readonly ILog mLog = LogManager.GetLogger("PreviewRequest");

        private PreviewDescriptor mDescriptor;
        private IPreviewGenerator<T> mPreviewGenerator;
        private IPreviewProvider<T> mPreviewProvider;

        public PreviewRequest(PreviewDescriptor descriptor, IPreviewGenerator<T> previewGenerator, IPreviewProvider<T> provider)
        {
            mDescriptor = descriptor;
            mPreviewGenerator = previewGenerator;
            mPreviewProvider = provider;
        }

        public void Start()
        {
            // Start returns at once. The result arrives through OnPreviewGenerated on the pool
            // thread.
            PlasticThreadPool.Run(GeneratePreview);
        }

        private void GeneratePreview(object state)
        {
            Preview<T> preview = null;

            try
            {
                var previewSpec = mPreviewProvider.DataStore.GetPreviewSpec(mDescriptor);

                mDescriptor.PersistFileSourceOnDisk(ClientConfig.Get().GetClientConfigData().MaxPreviewFileSize);

                // With no file source, the preview stays null and the provider receives null.
                if (mDescriptor.FileSource != null)
                {
                    preview = mPreviewGenerator.GeneratePreview(mDescriptor.FileSource,
                        mDescriptor.IsDirectory,
                        mDescriptor.FilePropertiesReader,
                        previewSpec);
                }
            }
            catch (Exception ex)
            {
                mLog.DebugFormat("Exception thrown when loading the following preview: {0} -> {1}{2}{3}",
                    mDescriptor.FileSource, ex.Message, Environment.NewLine, ex.StackTrace);

                preview = GetErrorPreview(ex);
            }
            finally
            {
                try
                {
                    // Disposal runs only after generation because the generator reads the file it
                    // deletes. A failure here is logged and does not skip the callback.
                    mDescriptor.Dispose();
                }
                catch (Exception disposeEx)
                {
                    mLog.DebugFormat("Exception thrown when disposing the following preview: {0} -> {1}{2}{3}",
                        mDescriptor.FileSource, disposeEx.Message, Environment.NewLine, disposeEx.StackTrace);
                }

                // This sits in finally, so the provider hears back even when persisting or
                // generating throws.
                mPreviewProvider.OnPreviewGenerated(mDescriptor, preview);
            }
        }

        private Preview<T> GetErrorPreview(Exception ex)
        {
            string message = ImagesLocalization.GetString(ImagesLocalization.Name.PreviewRequestError) + ex.Message;

            // The error preview has a default image. Its properties text is the localized error
            // prefix followed by the exception message.
            return new Preview<T>(default(T), message);
        }
    }
}
