/*
 * Maps a preview descriptor's hash to a cached preview image and properties file under a
 * per-workspace "preview" config directory. It also tracks a version stamp file that decides
 * whether cached previews are still current. GetPreviewSpec builds the paths. IsUpToDate compares
 * a preview's write time with the version file's write time. Both run the one-time version
 * initialisation under a lock first, so the stamp exists before any comparison.
 */
using System;
using System.IO;
using System.Text;

using Codice.CM.WorkspaceServer;
using Codice.CM.Common;
using ImagesGui.ItemPreview.Descriptors;
using Codice.Utils;

namespace ImagesGui.ItemPreview.DataStore
{
    public class PreviewDescriptorDataStore
    {
        protected WorkspaceInfo mWorkspaceInfo;

        /// <summary>
        /// Last write time of the version file, cached after the first initialisation; previews
        /// written before it count as stale.
        /// </summary>
        DateTime mVersionTimestamp;
        bool mInitialized = false;
        /// <summary>
        /// Serialises the one-time initialisation so concurrent callers do not write the version
        /// file or read mInitialized at the same time.
        /// </summary>
        object mDataStoreVersionLock = new object();

        private const string VERSION_FILE_NAME = "version";
        private const string PROPERTIES_EXTENSION = ".props";
        private const string PREVIEW_EXTENSION = ".jpg";

        public PreviewDescriptorDataStore(WorkspaceInfo wkInfo)
        {
            if (wkInfo == null)
                throw new ArgumentNullException("wkInfo");
            mWorkspaceInfo = wkInfo;
        }

        public PreviewSpec GetPreviewSpec(PreviewDescriptor descriptor)
        {
            lock (mDataStoreVersionLock)
            {
                // Initialisation runs before the empty-hash check, so the version file is prepared
                // even when no spec is returned.
                InitializeDataStoreVersion();
            }

            string baseDirectory = GetBaseDirectory();

            if (descriptor.Hash.IsEmpty)
                return null;

            // The hash bytes are Base64-encoded, then that text is encoded to Base64 again. The
            // second result is used both as the file name stem and for the subdirectory prefix.
            var descriptorAsString = Convert.ToBase64String(descriptor.Hash.Hash);
            descriptorAsString = Convert.ToBase64String(Encoding.UTF8.GetBytes(descriptorAsString));

            // The first two characters of the encoded hash pick a subdirectory, which spreads
            // cached files across many folders.
            string dataPath = GetDataDir(baseDirectory, descriptorAsString);
            if (String.IsNullOrEmpty(dataPath))
                return null;

            return new PreviewSpec(
                dataPath,
                GetPreviewFileName(descriptorAsString),
                GetPropertiesFileName(descriptorAsString));
        }

        public bool IsUpToDate(PreviewSpec result)
        {
            DateTime dataStoreLastWriteTime = GetVersionTimestamp();

            // The comparison is strict: a preview written in the same tick as the version file is
            // stale. A missing preview file reports a very early time, so it also counts as stale.
            return File.GetLastWriteTime(result.PreviewLocation) > dataStoreLastWriteTime;
        }

        DateTime GetVersionTimestamp()
        {
            lock (mDataStoreVersionLock)
            {
                InitializeDataStoreVersion();

                return mVersionTimestamp;
            }
        }

        static string GetPreviewFileName(string hash)
        {
            return hash + PREVIEW_EXTENSION;
        }

        static string GetPropertiesFileName(string hash)
        {
            return hash + PROPERTIES_EXTENSION;
        }

        string GetBaseDirectory()
        {
            return WorkspaceConfigDir.InitPlasticWkConfigDir(
                mWorkspaceInfo, GetDataStoreDirectoryName());
        }

        /// <summary>
        /// Must be called with mDataStoreVersionLock held. The version file is rewritten only when
        /// missing or different, so its write time moves only when the target version changes. That
        /// invalidates every preview written earlier.
        /// </summary>
        void InitializeDataStoreVersion()
        {
            if (mInitialized)
                return;

            string dataStoreFullPath = Path.Combine(GetBaseDirectory(), VERSION_FILE_NAME);
            string targetVersion = GetTargetVersion();

            if (!File.Exists(dataStoreFullPath) ||
                File.ReadAllText(dataStoreFullPath) != targetVersion)
            {
                File.WriteAllText(dataStoreFullPath, targetVersion);
            }

            mVersionTimestamp = File.GetLastWriteTime(dataStoreFullPath);

            mInitialized = true;
        }

        string GetDataStoreDirectoryName()
        {
            return "preview";
        }

        string GetDataDir(string basePath, string hash)
        {
            if (string.IsNullOrEmpty(hash)) return null;
            // A prefix of two characters is needed for the subdirectory name, so shorter strings
            // yield no location.
            if (hash.Length < 2) return null;
            return Path.Combine(basePath, hash.Substring(0, 2));
        }

        /// <summary>
        /// Changing either string makes the next initialisation rewrite the version file and so
        /// mark all existing previews out of date on that platform.
        /// </summary>
        static string GetTargetVersion()
        {
            if (PlatformIdentifier.IsWindows())
                return "v2.1";

            return "v2.4";
        }
    }
}
