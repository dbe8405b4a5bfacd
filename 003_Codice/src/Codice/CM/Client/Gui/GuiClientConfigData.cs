/*
 * Holds the GUI client's user settings as public fields and moves them to and from an XML file
 * with XmlSerializer. Field initializers act as defaults: when a file omits an element, the value
 * set at construction stays. Load deserializes and logs, then replaces a deprecated
 * AnnotateBackColorOlder code with the current default. Save logs and rewrites the file in full,
 * indented. ShowCurrentUser is the only setting backed by a property, and a real change to it
 * raises GuiPropertyChanged; the other fields change without notice.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.Xml;
using System.Xml.Serialization;

using Codice.LogWrapper;

namespace Codice.CM.Client.Gui
{
    public class GuiClientConfigData
    {
        /// <summary>
        /// These initializers are the values a file lacking the matching element loads with.
        /// GuiClientConfig.CreateDefaultConfigFile overrides some of them for a brand-new file.
        /// </summary>
        public bool ShowAddComments = true;
        public bool ShowMergeToComments = true;
        public bool ShowEmptyCommentWarning = true;

        /// <summary>
        /// Holds an enum name as text; a new file gets HeaderCommentMode.None converted with
        /// ToString.
        /// </summary>
        public string HeaderCommentMode;
        public string HeaderCommentStr;

        public string ComparisonMethod = GuiClientConfig.DEFAULT_COMPARISON_METHOD;

        public string MergeResolutionType = GuiClientConfig.DEFAULT_MERGE_RESOLUTION_TYPE;

        public int RepositoryViewMode = 0;
        public int BranchViewMode  = 0;
        public int CommitViewMode = 0;

        public bool ShowIgnoredItems = false;
        public bool ShowHiddenChangedItems = false;

        public bool CloseViewAndShowPendingChangesAfterMerge = false;

        public bool CommitShowCheckouts = true;
        public bool CommitShowChanged = true;
        public bool CommitShowPrivates = true;
        public bool CommitShowDeleted = true;
        public bool CommitCalculateManuallyMoved = true;
        public double AllowedChangesPerUnit = 0.1;
        public bool CommitMovedTxtOnlySameExtension = false;
        public bool CommitMovedBinOnlySameExtension = true;
        public bool CommitUseChangeLists = false;
        public bool CommitAutoRefreshView = true;
        public bool CommitAlwaysSelectPrivateFiles = false;
        public bool ShowDiffPanelInPendingChanges = false;

        public bool AnnotateShowLineNumbers = true;
        /// <summary>
        /// Starts at the current default; Load maps the deprecated stored code to the same value.
        /// </summary>
        public int AnnotateBackColorOlder =
            GuiClientConfig.ANNOTATE_REGIONS_DEFAULT_OLDER_COLOR_CODE;
        public int AnnotateBackColorNewer =
            GuiClientConfig.ANNOTATE_REGIONS_DEFAULT_NEWER_COLOR_CODE;
        /// <summary>
        /// Kept as an int so the XML holds a number. GetAnnotateFields and SetAnnoteFields convert
        /// it to and from AnnotateFields. The cast does no check, so an int that matches no enum
        /// member still round-trips.
        /// </summary>
        public int AnnotateFieldsValue = 7;
        public int AnnotateColorModeValue = 0;

        public int RecentWorkspacesCount = 7;

        public bool WarnPendingChangesOnSwitch = true;
        public bool ErrorPendingChangesOnSwitch = true;

        public bool FastUpdate = false;

        public bool HideIgnoredItems = false;

        public bool IsSpellCheckEnabled = true;

        public bool ShowMountPlasticDrive = true;

        /// <summary>
        /// The value reaches the XML through the public ShowCurrentUser property. During Load the
        /// setter runs on a fresh object that has no subscribers, so no handler sees that event.
        /// </summary>
        [XmlIgnore]
        bool mShowCurrentUser = false;
        public bool ShowCurrentUser
        {
            get { return mShowCurrentUser; }
            set
            {
                // Returns early on an equal value, so subscribers hear only about real changes.
                if (mShowCurrentUser == value)
                    return;

                mShowCurrentUser = value;
                OnPropertyChanged(GuiConfigurationProperty.ShowCurrentUser, value);
            }
        }

        public string AnnotateFont = string.Empty;
        public bool WarnMergeWithChangedItems = false;

        /// <summary>
        /// XmlSerializer leaves an element out on Save when the field equals its DefaultValue, so
        /// an empty HelpBaseURL is not written. On Load the initializer supplies the value again.
        /// </summary>
        [System.ComponentModel.DefaultValueAttribute("")]
        public string HelpBaseURL = "";

        [System.ComponentModel.DefaultValueAttribute("")]
        public string LastUsedRepository = "";
        [System.ComponentModel.DefaultValueAttribute("")]
        public string LastUsedRepServer = "";

        [System.ComponentModel.DefaultValueAttribute(true)]
        public bool DisplayViewHints = true;

        /// <summary>
        /// New files store null here. XmlSerializer omits null strings, and LogData prints them as
        /// empty text.
        /// </summary>
        public string ResultEncoding;
        public string Encoding;

        public string ItemViewMode;
        public string SelectorExplorerViewMode;
        public string SpellCheckLanguage;

        [System.ComponentModel.DefaultValueAttribute("")]
        public string Theme = "";

        public AnnotateFields GetAnnotateFields()
        {
            return (AnnotateFields)AnnotateFieldsValue;
        }

        public void SetAnnoteFields(AnnotateFields fields)
        {
            AnnotateFieldsValue = (int)fields;
        }

        public AnnotateColorMode GetAnnotateColorMode()
        {
            return (AnnotateColorMode)AnnotateColorModeValue;
        }

        public void SetAnnotateColorMode(AnnotateColorMode mode)
        {
            AnnotateColorModeValue = (int)mode;
        }

        /// <summary>
        /// Throws whatever FileStream or Deserialize throws; GuiClientConfig wraps that in
        /// CmException.
        /// </summary>
        public static GuiClientConfigData Load(string filename)
        {
            mLog.Debug("Loading gui configuration");

            FileStream fs = new FileStream(
                filename,
                FileMode.Open,
                FileAccess.Read);

            XmlSerializer xSerializer = new XmlSerializer(typeof(GuiClientConfigData));
            var guiData = (GuiClientConfigData)xSerializer.Deserialize(fs);
            fs.Close();

            LogData("Load", filename, guiData);

            // A file holding the deprecated code loads with the current default, while any other
            // value is kept. The replacement reaches disk only on a later Save.
            if (guiData.AnnotateBackColorOlder == GuiClientConfig.DEPRECATED_ANNOTATE_REGIONS_DEFAULT_OLDER_COLOR_CODE)
            {
                guiData.AnnotateBackColorOlder = GuiClientConfig.ANNOTATE_REGIONS_DEFAULT_OLDER_COLOR_CODE;
            }

            return guiData;
        }

        /// <summary>
        /// FileMode.Create truncates an existing file, so afterwards it holds only the serialized
        /// state of data. The inner using disposes the writer before the stream, which flushes the
        /// XML first.
        /// </summary>
        public static void Save(string filename, GuiClientConfigData data)
        {
            LogData("Save", filename, data);

            XmlWriterSettings settings = new XmlWriterSettings();
            settings.Indent = true;

            XmlSerializer xSerializer = new XmlSerializer(typeof(GuiClientConfigData));
            using (FileStream gfStream = new FileStream(
                filename,
                FileMode.Create,
                FileAccess.Write))
            {
                using (XmlWriter writer = XmlWriter.Create(gfStream, settings))
                {
                    xSerializer.Serialize(writer, data);
                }
            }
        }

        /// <summary>
        /// In this class only the ShowCurrentUser setter raises it. Handlers receive the property
        /// id and the new value boxed as object.
        /// </summary>
        public event GuiConfigurationPropertyChangedDelegate GuiPropertyChanged;

        /// <summary>
        /// Does nothing when no handler is attached.
        /// </summary>
        void OnPropertyChanged(GuiConfigurationProperty property, object newValue)
        {
            if (GuiPropertyChanged != null)
                GuiPropertyChanged(property, newValue);
        }

        /// <summary>
        /// Returns at once unless debug logging is on, so the long dump costs nothing otherwise.
        /// The dump does not cover every field; RepositoryViewMode, for example, is absent.
        /// </summary>
        static void LogData(string action, string fileName, GuiClientConfigData data)
        {
            if (!mLog.IsDebugEnabled())
                return;

            mLog.DebugFormat("Action: {0}, File: {1}", action, fileName);
            mLog.Debug("GuiClientConfigData:");
            mLog.DebugFormat("{0} -> {1}", "AnnotateBackColorNewer", data.AnnotateBackColorNewer);
            mLog.DebugFormat("{0} -> {1}", "AnnotateBackColorOlder", data.AnnotateBackColorOlder);
            mLog.DebugFormat("{0} -> {1}", "AnnotateShowLineNumbers", data.AnnotateShowLineNumbers);

            mLog.DebugFormat("{0} -> {1}", "RecentWorkspacesCount", data.RecentWorkspacesCount);

            mLog.DebugFormat("{0} -> {1}", "CommitCalculateManuallyMoved", data.CommitCalculateManuallyMoved);
            mLog.DebugFormat("{0} -> {1}", "AllowedChangesPerUnit", data.AllowedChangesPerUnit);
            mLog.DebugFormat("{0} -> {1}", "CommitShowChanged", data.CommitShowChanged);
            mLog.DebugFormat("{0} -> {1}", "CloseMergeViewAfterMerge", data.CloseViewAndShowPendingChangesAfterMerge);
            mLog.DebugFormat("{0} -> {1}", "CommitShowCheckouts", data.CommitShowCheckouts);
            mLog.DebugFormat("{0} -> {1}", "CommitShowDeleted", data.CommitShowDeleted);
            mLog.DebugFormat("{0} -> {1}", "CommitShowPrivates", data.CommitShowPrivates);
            mLog.DebugFormat("{0} -> {1}", "CommitUseChangeLists", data.CommitUseChangeLists);
            mLog.DebugFormat("{0} -> {1}", "CommitAutoRefreshView", data.CommitAutoRefreshView);
            mLog.DebugFormat("{0} -> {1}", "CommitAlwaysSelectPrivateFiles", data.CommitAlwaysSelectPrivateFiles);
            mLog.DebugFormat("{0} -> {1}", "ShowDiffPanelInPendingChanges", data.ShowDiffPanelInPendingChanges);

            mLog.DebugFormat("{0} -> {1}", "ComparisonMethod", GetString(data.ComparisonMethod));
            mLog.DebugFormat("{0} -> {1}", "DisplayViewHints", data.DisplayViewHints);

            mLog.DebugFormat("{0} -> {1}", "Encoding", GetString(data.Encoding));
            mLog.DebugFormat("{0} -> {1}", "ResultEncoding", GetString(data.ResultEncoding));
            mLog.DebugFormat("{0} -> {1}", "HeaderCommentMode", GetString(data.HeaderCommentMode));
            mLog.DebugFormat("{0} -> {1}", "HelpBaseURL", GetString(data.HelpBaseURL));
            mLog.DebugFormat("{0} -> {1}", "ItemViewMode", data.ItemViewMode);
            mLog.DebugFormat("{0} -> {1}", "BranchViewMode", data.BranchViewMode);
            mLog.DebugFormat("{0} -> {1}", "CommitViewMode", data.CommitViewMode);
            mLog.DebugFormat("{0} -> {1}", "LastUsedRepository", GetString(data.LastUsedRepository));
            mLog.DebugFormat("{0} -> {1}", "LastUsedRepServer", GetString(data.LastUsedRepServer));
            mLog.DebugFormat("{0} -> {1}", "MergeResolutionType", GetString(data.MergeResolutionType));
            mLog.DebugFormat("{0} -> {1}", "SelectorExplorerViewMode", GetString(data.SelectorExplorerViewMode));

            mLog.DebugFormat("{0} -> {1}", "ShowAddComments", data.ShowAddComments);
            mLog.DebugFormat("{0} -> {1}", "ShowMergeToCommnents", data.ShowAddComments);
            mLog.DebugFormat("{0} -> {1}", "ShowEmptyCommentWarning", data.ShowEmptyCommentWarning);
            mLog.DebugFormat("{0} -> {1}", "ShowIgnoredItems", data.ShowIgnoredItems);
            mLog.DebugFormat("{0} -> {1}", "FastUpdate", data.FastUpdate);
            mLog.DebugFormat("{0} -> {1}", "HideIgnoredItems", data.HideIgnoredItems);

            mLog.DebugFormat("{0} -> {1}", "IsSpellCheckEnabled", data.IsSpellCheckEnabled);
            mLog.DebugFormat("{0} -> {1}", "SpellCheckLanguage", data.SpellCheckLanguage);
            mLog.DebugFormat("{0} -> {1}", "ShowCurrentUser", data.ShowCurrentUser);

            mLog.DebugFormat("{0} -> {1}", "WarnPendingChangesOnSwitch", data.WarnPendingChangesOnSwitch);
            mLog.DebugFormat("{0} -> {1}", "ErrorPendingChangesOnSwitch", data.ErrorPendingChangesOnSwitch);
            mLog.DebugFormat("{0} -> {1}", "AnnotateFont", data.AnnotateFont);
            mLog.DebugFormat("{0} -> {1}", "Theme", data.Theme);
        }

        /// <summary>
        /// Maps null to an empty string so the log line shows a blank value.
        /// </summary>
        static string GetString(string s)
        {
            if (s == null)
                return string.Empty;
            return s;
        }

        /// <summary>
        /// Shared by Load, Save and LogData.
        /// </summary>
        [XmlIgnore]
        static readonly ILog mLog = LogManager.GetLogger("GuiClientConfigData");
    }
}
