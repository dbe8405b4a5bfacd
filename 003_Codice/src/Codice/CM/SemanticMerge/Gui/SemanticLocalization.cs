/*
 * Maps each Name member to display text through one lazily built translator kept in static state.
 * SetLanguage stores the culture and drops the cached translator, so the next GetString call
 * rebuilds it from the "semantic" localization file for that culture; until SetLanguage runs, the
 * culture passed to the builder is null. GetString returns the translated text, or the member's
 * own name when the translation is null or empty. The params overload then runs string.Format over
 * that text.
 */
using Codice.Utils;

namespace Codice.CM.SemanticMerge.Gui
{
    public static class SemanticLocalization
    {
        /// <summary>
        /// Keys for every localizable text in the merge GUI. When no translation is found,
        /// GetString shows the member name itself, so renaming a member changes that fallback text;
        /// for example, an untranslated CloseButton displays as "CloseButton". Members are numbered
        /// implicitly from zero in declaration order.
        /// </summary>
        public enum Name
        {
            Base,
            ChangedResultFile,
            ChangedDestinationFile,
            CloseButton,
            ConfiguredStatus,
            NotConfigureStatus,
            Destination,
            ErrorAutomaticOptionNeeded,
            ErrorComparisonMethod,
            ErrorConflictCanNotBeApplied,
            ErrorContributorsMustBeSpecified,
            ErrorEncoding,
            ErrorExecutingExternalDiffTool,
            ErrorExecutingExternalMergeTool,
            ErrorExecutingExternal2WayMergeTool,
            ErrorFileTitleType,
            ErrorFileType,
            ErrorJVMNotAvailable,
            ErrorJVMNotAvailableTitle,
            ErrorNumberOfContributorsDoesNotMatch,
            ErrorTabSpaces,
            ErrorVersionControl,
            OpenDialogFilterForExecutableFile,
            OpenDialogTitleForConfigFile,
            OpenDialogTitleForExecutableFile,
            PlasticSCMConfigurationNotification,
            RestartMergeWithConfigChangesMessage,
            RestartMergeQuestion,
            RestartDiffWithConfigChangesMessage,
            ResultNeeded,
            Source,
            UnsolvedPendingConflicts,
            UnexpectedError,
            Usage,
            UsageAvalonia,
            UsageCaption,
            UsageDescription,
            WarningNoExternalDiffTool,
            WarningNoExternal2MergeTool,
            WarningNoExternalMergeTool,
            WarningExternalToolNotFound,
            WarningSemanticToolNotFound,
            WarningConfigFileNotFound,
            WarningInvalidJavaVirtualMachinePath,
            WarningInvalidTabSize,

            RenameWindowTitle,
            RenameWindowLabel,

            RenameButton,
            CancelButton,

            PendingConflictsToSolve,
            NextConflictButtonTooltip,
            PreviousConflictButtonTooltip,
            NextConflictButtonTooltipPrefix,
            PreviousConflictButtonTooltipPrefix,
            SaveAndExitButton,
            SaveAndExitExplanation,
            MergeWaitingAnimation,

            SyncDeclarationMenuItem,

            OptionsButton,

            FindMenuItem,

            OptionsMenuItem,
            ConfigureFontsAndColorsMenuItem,
            DisplayInfoAboutThisMerge,
            SkipFormatChangesMenuItem,
            ReformatSourceCode,
            LeftEncodingMenuItem,
            RightEncodingMenuItem,

            ConfigurationMenuItem,

            OpenSamplesDirectoryMenuItem,
            GetLicense,

            ShowUserGuideMenuItem,
            /// <summary>
            /// UserGuideURL and ReleaseNotesBaseUrl go through the same GetString lookup as labels,
            /// so they also fall back to their member names when untranslated.
            /// </summary>
            UserGuideURL,
            ShowIntroGuideMenuItem,

            FollowSemanticmergeMenuItem,

            AboutSemanticmergeMenuItem,

            VisualDiffWindowTitle,
            VisualDiffExplanation,
            VisualDiffOptionExplanation,
            VisualDiffControlExplanation,

            VisualMergeWindowTitle,
            VisualMerge,
            VisualMergeExplanation,
            RunTextMerge,
            RunTextMergeExplanation,
            RestartMerge,
            RestartMergeExplanation,
            ProcessAllMerges,
            ProcessAllMergesExplanation,

            VisualDiffButton,
            RestartDiffButton,
            RestartDiffExplanation,
            RunTextDiffButton,
            RunTextDiffExplanation,

            OutlinePanelVisualDiffButton,
            OutlinePanelRunTextDiffButton,

            DivergentMoveDetails,
            ShowMergeInfoExplanation,
            MergeInfoResultFile,
            MergeInfoLanguage,
            MergeInfoBaseFile,
            MergeInfoSourceFile,
            MergeInfoDestinationFile,
            MergeInfoFileName,
            MergeInfoFilePath,
            MergeInfoExtraInfo,

            SemanticOutline,
            ExpandSemanticOutlineTooltip,
            CollapseSemanticOutlineTooltip,
            PendingConflicts,
            PendingConflictsExplanation,
            DiffExplanation,
            SourceDifferences,
            SourceDifferencesExplanation,
            DestinationDifferences,
            DestinationDifferencesExplanation,
            NoConflictMessageText,
            NoConflictMessageDetail,
            MaximizeButtonLeftTooltip,
            RestoreButtonLeftTooltip,
            BackButtonTooltip,

            FindMatchesButton,
            DiffMatchButton,
            MatchButton,
            UnMatchButton,
            SelectElementToMatch,

            EditResultExplanation,
            KeepSourceExplanation,
            KeepDestinationExplanation,
            KeepBothExplanation,
            RenameExplanation,
            MergeExplanation,
            TwoWayMergeExplanation,

            DisplayConfigurationWindowExplanation,
            DisplayAboutWindowExplanation,
            ZoomInExplanation,
            ZoomOutExplanation,
            HideUnchangedSelectionExplanation,
            ShowUnchangedSelectionExplanation,
            GroupUnchangedSelectionExplanation,
            ExplainMoveMoveExplanation,
            SourceFileExplanation,
            BaseFileExplanation,
            DestinationFileExplanation,
            FindMatchesExplanation,
            UnmatchExplanation,
            MatchExplanation,

            InvalidEmail,
            InvalidReport,
            EnterValidEmailAndReport,
            EnterValidEmailAddress,

            MaximizeButtonSrcTooltip,
            RestoreButtonSrcTooltip,
            MaximizeButtonDstTooltip,
            RestoreButtonDstTooltip,
            MaximizeButtonBaseTooltip,
            RestoreButtonBaseTooltip,
            MaximizeButtonResultTooltip,
            RestoreButtonResultTooltip,
            CopyToClipboard,

            ErrorReadingSampleTitle,
            ErrorReadingSampleDescription,
            SamplesWindowExplanation,
            ShowIntroGuideButton,

            RunTextMergetoolButton,
            RunSemanticMergetoolButton,

            WelcomeSemantic20,
            WelcomeExplanation1,
            WelcomeExplanation2,
            ExploreTheSamplesButton,
            ReadTheIntroGuideLinkText1,
            ReadTheIntroGuideLinkText2,
            ReadTheIntroGuideLinkText3,
            DontShowThisDialogOnStartup,
            RunTheToolButton,

            ReleaseNotesBaseUrl,

            ParsingErrorsLabel,
            ShowParsingErrorsButton,

            MultifileCurrentFile,
            MultifileCurrentFileExplanation,

            Ready,

            ExitWithoutSavingButton,

            SelectTwoDeclarationsToSeeDifferences,
      
            /// <summary>
            /// Each of these four is its own key, separate from FindMatchesButton, UnMatchButton,
            /// MatchButton and DiffMatchButton, so each has its own translation and its own
            /// fallback name.
            /// </summary>
            FindMatchesButtonNoUnderscore ,
            UnMatchButtonNoUnderscore    ,
            MatchButtonNoUnderscore      ,
            DiffMatchButtonNoUnderscore, 

            UnparsedFilesError,
            UnrebuiltFilesError,
            ParsingErrorsDescription,

            ConfirmRestartMergeTitle,

            AndText,
            Automatic,
            AutomaticallySolvedConflictSemanticMerge,
            ManuallySolvedConflictSemanticMerge,
            SolvedConflictSemanticMerge,
            KeepSourceActionText,
            KeepDestinationActionText,
            KeepBothActionText,
            RenameActionText,
            MergeActionText,
            TwoWayMergeActionText,
            ChangePositionActionText,

            DiffConflictButton,
            KeepDstChangesButton,
            KeepSrcChangesButton,
            MergeButton,
            TwoWayMergeButton,
            ExplainMoveButton,
            ViewMoveSrcOnResultButton,
            ViewMoveDstOnResultButton,
            ViewConflictOnResultButton,
            ChangePositionButton,

            AddedDifferenceName,
            MovedDifferenceName,
            DeletedDifferenceName,
            ChangedDifferenceName,
            
            RenamedTo,
            MovedTo,
            MovedFrom,
            MovedFromOtherElement,
            MovedFromFirstLevel,
            MovedPosition,
            MovedPositions,
            MoveDown,
            MoveUp,
            XAndY,

            HideUnchanged,
            ShowUnchanged,
            GroupUnchanged,
            HideUnchangedTooltip,
            ShowUnchangedTooltip,
            GroupUnchangedTooltip,
            ZoomIn,
            ZoomInTooltip,
            ZoomOut,
            ZoomOutTooltip,

            DiffButton,
            SrcLabel,
            SrcTooltip,
            DstLabel,
            DstTooltip,
            BaseLabel,
            BaseTooltip,

            NotResolved,

            EditorOptions,
            ChangeEditorFont,
            Options,

            ConfigurationDialogHeader,
            JvmPathLabel,
            ExternalParserLabel,
            AutomaticCheckBox,
            MergeDeclCheckBox,
            IncludeFormatChangeCheckBox,
            ProcessAllMergesCheckBox,
            NoLangWarnCheckBox,
            NoStructureWarnCheckBox,
            NoJvmWarnCheckBox,
            ConfigurationDialogTitle,
            ConfigurationDialogExplanation,
            BrowseJvmPath,

            ExternalToolsAreaTitle,

            PathNotFound,
        }

        /// <summary>
        /// Nothing is loaded here: the culture is stored and the cached translator cleared, so the
        /// next GetString call builds a new one for this culture. Passing the language already in
        /// use still forces a rebuild on the next lookup.
        /// </summary>
        public static void SetLanguage(string language)
        {
            mLanguage = language;
            mTranslator = null;
        }

        /// <summary>
        /// Formats the localized text with args. For a translation such as "{0} of {1}" and args
        /// (3, 7), the result is "3 of 7". When the lookup falls back to the member name, which has
        /// no placeholders, the args are ignored. A placeholder index beyond args.Length makes
        /// string.Format throw FormatException.
        /// </summary>
        public static string GetString(
            this Name name,
            params object[] args)
        {
            return string.Format(GetString(name), args);
        }

        /// <summary>
        /// Extension method, so callers write Name.Ready.GetString(); calls with no arguments bind
        /// to this overload rather than the params one. Every call goes through GetTranslator, so
        /// the cached translator is reused until SetLanguage clears it.
        /// </summary>
        public static string GetString(this Name name)
        {
            string result = GetTranslator("semantic", mLanguage).Translate(name);

            // A null or empty translation counts as missing and is replaced by the enum member
            // name, so this method never returns null or an empty string.
            return string.IsNullOrEmpty(result) ?
                name.ToString() : result;
        }

        /// <summary>
        /// Builds the translator only on first use or after SetLanguage cleared it, then returns
        /// the cached instance. fileName and culture are read only while building, so calls made
        /// while a translator is cached ignore them.
        /// </summary>
        static LocalizationTranslator<Name> GetTranslator(string fileName, string culture)
        {
            if (mTranslator == null)
            {
                mTranslator = LocalizationTranslator<Name>.BuildFromLocalizationFile(fileName, culture);
            }
            return mTranslator;
        }

        /// <summary>
        /// Culture handed to the translator builder; null until SetLanguage is called.
        /// </summary>
        static string mLanguage;
        /// <summary>
        /// Cached translator for mLanguage; null means it is rebuilt on the next lookup.
        /// </summary>
        static LocalizationTranslator<Name> mTranslator;
    }
}
