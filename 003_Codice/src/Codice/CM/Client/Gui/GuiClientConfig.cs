/*
 * Keeps one process-wide GUI client settings object, created the first time Get is called. The
 * private constructor resolves the settings file path by name. If no file is there, it builds
 * defaults, writes them to the user config folder and keeps them. Otherwise it deserializes the
 * file and turns any load failure into a CmException that carries the path and the original
 * message. Callers change fields through Configuration, and Save is the only member here that
 * writes those later changes back.
 */
using System;
using System.IO;
using System.Security.AccessControl;

using Codice.CM.Common;
using Codice.CM.Common.Update;
using Codice.Utils;

namespace Codice.CM.Client.Gui
{
    public class GuiClientConfig
    {
        public const string CLIENT_CONFIG_FILE_NAME = "guiclient.conf";

        /// <summary>
        /// Load in GuiClientConfigData looks for this stored value and swaps it for
        /// ANNOTATE_REGIONS_DEFAULT_OLDER_COLOR_CODE.
        /// </summary>
        internal static int DEPRECATED_ANNOTATE_REGIONS_DEFAULT_OLDER_COLOR_CODE = -12360836;

        /// <summary>
        /// GuiClientConfigData field initializers copy these ints when an object is constructed, so
        /// reassigning them only affects objects created afterwards.
        /// </summary>
        public static int ANNOTATE_REGIONS_DEFAULT_OLDER_COLOR_CODE = -3746079;
        public static int ANNOTATE_REGIONS_DEFAULT_NEWER_COLOR_CODE = -1;

        /// <summary>
        /// GuiClientConfigData also uses these as field initializers, so a file that omits these
        /// elements loads with the same values a new file gets.
        /// </summary>
        internal const string DEFAULT_MERGE_RESOLUTION_TYPE = "Forced";
        internal const string DEFAULT_COMPARISON_METHOD = "NotIgnore";

        static GuiClientConfig mInstance;

        readonly GuiClientConfigData mData;

        /// <summary>
        /// The first call does file I/O and may throw CmException. If construction throws,
        /// mInstance stays null and the next call tries again.
        /// </summary>
        public static GuiClientConfig Get()
        {
            if (mInstance == null)
            {
                mInstance = new GuiClientConfig();
            }

            return mInstance;
        }

        public GuiClientConfigData Configuration
        {
            get { return mData; }
        }

        /// <summary>
        /// Rewrites the whole file from mData, not just the fields that changed.
        /// </summary>
        public void Save()
        {
            GuiClientConfigData.Save(
                ConfigFileLocation.GetConfigFilePath(CLIENT_CONFIG_FILE_NAME),
                mData);
        }

        /// <summary>
        /// Overrides some GuiClientConfigData initializers, for example ShowAddComments becomes
        /// false. It also fills string fields that have no initializer and leaves both encodings
        /// null.
        /// </summary>
        GuiClientConfigData CreateDefaultConfigFile()
        {
            string userConfigFolder = UserConfigFolder.GetFolder();

            string newFilePath = Path.Combine(userConfigFolder, CLIENT_CONFIG_FILE_NAME);

            GuiClientConfigData data = new GuiClientConfigData();

            data.ShowAddComments = false;
            data.HeaderCommentMode = HeaderCommentMode.None.ToString();

            data.ItemViewMode = TreeListMode.Tree.ToString();
            data.SelectorExplorerViewMode = TreeListMode.Tree.ToString();

            data.ComparisonMethod = DEFAULT_COMPARISON_METHOD;

            data.Encoding = null;
            data.ResultEncoding = null;

            data.MergeResolutionType = DEFAULT_MERGE_RESOLUTION_TYPE;

            GuiClientConfigData.Save(newFilePath, data);

            return data;
        }

        GuiClientConfig()
        {
            string configFile = ConfigFileLocation.GetConfigFilePath(CLIENT_CONFIG_FILE_NAME);

            if (!File.Exists(configFile))
            {
                mData = CreateDefaultConfigFile();
                return;
            }

            try
            {
                mData = GuiClientConfigData.Load(configFile);
            }
            catch (Exception ex)
            {
                // Every failure from Load, including an unreadable file or malformed XML, ends up
                // here. Only the message text of the inner exception is passed on.
                throw new CmException("XML_FILE_CORRUPT", configFile, ex.Message);
            }
        }
    }
}
