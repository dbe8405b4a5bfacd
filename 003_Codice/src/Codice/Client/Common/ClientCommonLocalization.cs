/*
 * Supplies the client-common code with localized message text, keyed by the Name enum. GetString
 * asks a lazily built translator for that key's entry in the clientcommon localization file for
 * the current language. It falls back to the member name when the entry is null or empty, and can
 * format the result with arguments. The translator and the language are static state shared by
 * every caller. SetLanguage stores the culture and discards the cached translator, so the next
 * lookup rebuilds it. ConvertLegacyResxKeyToName maps underscore-separated keys onto enum members.
 */
using System.Globalization;
using System.Reflection;

using Codice.Utils;

namespace Codice.Client.Common
{
    public class ClientCommonLocalization
    {
        [Obfuscation(Exclude = true)]
        public enum Name
        {
            /// <summary>
            /// Values are written out explicitly. They start at 0 and rise by one per member up to
            /// 334, with no gap or repeat.
            /// </summary>
            AddedItemCannotBeLocked = 0,
            AdminReadonlyNotSupported = 1,
            AttNameField = 2,
            BisyncMissingChangesPull = 3,
            BisyncMissingSubmoduleConfiguration = 4,
            BisyncMissingSubmoduleTarget = 5,
            BisyncMissingXlinkedCset = 6,
            BothDirectoriesMustBeOnSameMountToMove = 7,
            /// <summary>
            /// The relative-time keys come in pairs such as DaysAgo and OneDayAgo, listed together
            /// rather than alphabetically. Hours, minutes, months and years follow the same
            /// pattern, and each is a separate key looked up on its own.
            /// </summary>
            BrNameField = 8,
            BranchDoesnotexist = 9,
            BranchOrMarkerChangesetDoesntexist = 10,
            BranchParentDoesnotexist = 11,
            BusyWorkspace = 12,
            CannotDoChangeEditedXlink = 13,
            CannotDoChangeReadonlyXlink = 14,
            CannotDoChangeUnresolvedXlink = 15,
            CannotEditXlinkRoot = 16,
            CannotIncomingChangesMergeInProgress = 17,
            CannotIncomingChangesMergePendingToConfirm = 18,
            CannotMergeConflictMarkersPending = 19,
            CannotMergeIncomingChangesInProgress = 20,
            CannotMergeMergeInProgress = 21,
            CannotMergetoWithConflicts = 22,
            CannotPerformPartialCheckin = 23,
            CannotPerformPartialUndo = 24,
            CannotSwitchCloudWorkspaceToDifferentRepository = 25,
            CannotSwitchWithPendingChanges = 26,
            CannotUpdateWithPendingChanges = 27,
            CannotUpdateWorkspaceContainsChanges = 28,
            CantArchiveAnAlreadyArchivedRevision = 29,
            CantArchiveCheckedoutrev = 30,
            CantArchiveDirectory = 31,
            CantArchiveFromDifferentRepositories = 32,
            CantDiffBranchNoParent = 33,
            CantGetBranchHistoryNoParent = 34,
            CantDiffCsetNoParent = 35,
            CantEditAndDeleteReview = 36,
            CantFindDataForArchived = 37,
            CantRenameElementAlreadyExist = 38,
            CantRestoreNonArchivedData = 39,
            CantRevertToDifferentItem = 40,
            CantSetAclOnChangesets = 41,
            CantSetAclOnItems = 42,
            CantSetAclOnRevisions = 43,
            CantSetAclOnShelvesets = 44,
            CantSetAclOnWorkspaces = 45,
            CantUpdateBaseChangesetBranchWithRevisions = 46,
            ChangeMustBeSelected = 47,
            ChangelistAddtoBuiltinmergeEx = 48,
            ChangelistAlreadyExist = 49,
            ChangelistCannotDeleteBuiltinEx = 50,
            ChangelistCannotEditBuiltinEx = 51,
            ChangelistCannotShowBuiltinEx = 52,
            ChangelistCorruptedStorageFile = 53,
            ChangelistDeletefromBuiltinEx = 54,
            ChangelistInvalidName = 55,
            ChangelistNotFound = 56,
            ChangesetMoveRepositoryMismatch = 57,
            ChangesetNotInReviewedBranch = 58,
            ChangesetNotReviewTarget = 59,
            ChangetNotLoadOnConf = 60,
            CheckinTooManyIgnoredErrors = 61,
            CherryPick = 62,
            ClientconfWithErrors = 63,
            CloakedCannotBeDeleted = 64,
            CloakedDstCannotBeMoved = 65,
            CloakedSrcCannotBeMoved = 66,
            CloudEditionInvalidCredentials = 67,
            CmdBadPosition = 68,
            CmdErrorInvalidWebtriggerUri = 69,
            CmdErrorNoSuchChangeset = 70,
            CommentChangesetRequiresPath = 71,
            CommentField = 72,
            CommentGuidRequired = 73,
            CommentLineMustBePositive = 74,
            CommentLineOperatorNotSupported = 75,
            CommentLineRequiresPath = 76,
            CommentPathNotFoundInScope = 77,
            CommentPathRequiresLine = 78,
            CommentsfileNotFound = 79,
            CommentsfileStdinNotAvailable = 80,
            CommentTypeRequiresPath = 81,
            CompMethodError = 82,
            ConflictMarkersFileNotPending = 83,
            CorruptConfigurationFile = 84,
            CsetTreeCannotBeLoaded = 85,
            DaysAgo = 86,
            OneDayAgo = 87,
            DestinationField = 88,
            DestinationMustBeCheckedin = 89,
            DifferentRepositoryBrSpecs = 90,
            DifferentRepositoryCsSpecs = 91,
            DifftoolsUncorrectDefined = 92,
            SpreadsheetcompareFailed = 93,
            DirConflictsCannotBeApplied = 94,
            DiscardedDeletedWithDiscardedMoved = 95,
            DmnotavailableWithDir = 96,
            DuplicatedBrSpecified = 97,
            DuplicatedItemOnWk = 98,
            EmptyNameList = 99,
            EncodingError = 100,
            ErrorAclNoPermissions = 101,
            ErrorAclNoSuchPermission = 102,
            ErrorAclNoSuchUserOrGroup = 103,
            ErrorAclNoSuchUserOrGroupSpecified = 104,
            ErrorAclWrongBranchesArg = 105,
            ErrorArchiveCantRetrieveData = 106,
            ErrorArchiveCantRetrievePurgedData = 107,
            ErrorAttrValueFileNotFound = 108,
            ErrorAttrValueFileTooLong = 109,
            ErrorCannotRenameDynamicWk = 110,
            ErrorClientconfignotfound = 111,
            ErrorDiffType = 112,
            ErrorEmptySelector = 113,
            ErrorInvalidPath = 114,
            ErrorMoveSrcDstEqual = 115,
            ErrorNoRepositoriesFound = 116,
            ErrorPartialConfigureChangeCannotApply = 117,
            ErrorPartialConfigurePathNotFound = 118,
            ErrorPartialConfigureWrongFormat = 119,
            ErrorReplicatePackageDoesntExist = 120,
            ErrorSyncNoAuthorPermission = 121,
            ErrorTwoCsetWithPathDiff = 122,
            ErrorUpdateTrailingDots = 123,
            ExpansionRulesHeader = 124,
            FailConnectionServer = 125,
            FastUpdCloakedError = 126,
            FastUpdConflictsError = 127,
            FastUpdPendingChangesError = 128,
            FastUpdPendingMergesError = 129,
            FastUpdateApplyChangesError = 130,
            FieldTooLong = 131,
            FieldEmpty = 132,
            FileTypesFileNotFound = 133,
            FindNeedRepositories = 134,
            FormatterError = 135,
            GameuiCiInsideUnresolvedXlinkNotAllowed = 136,
            GameuiCoBrMissingXlink = 137,
            GameuiCoBrUnresolvedXlink = 138,
            GenericError = 139,
            GetRevisionDirectoryNotSupported = 140,
            /// <summary>
            /// The capital run SSO cannot come out of title-casing a lowered key, so this member is
            /// reachable only by direct reference, never through ConvertLegacyResxKeyToName.
            /// </summary>
            GettingSSOProviders = 141,
            GluonPartialUpdateToDifferentBranch = 142,
            HoursAgo = 143,
            OneHourAgo = 144,
            IncomingChangesCannotCalculateMerge = 145,
            IncomingChangesCloakedCheckoutsNotSupported = 146,
            IncomingChangesDontMerge = 147,
            IncomingChangesNotSupported = 148,
            IncomingChangesReadonlyXlinksNotSupported = 149,
            IncomingWxlinkBackwardEditionNotSupported = 150,
            IncomingChangesSubbranchesNotSupported = 151,
            ShowHiddenBranchesNotSupported = 152,
            IncompatibleCmdOptions = 153,
            IncorrecBrspec = 154,
            IncorrectCiDateFormat = 155,
            IncorrectExtensionConfiguration = 156,
            IncorrectExtensionConfigurationParameter = 157,
            IncorrectSelector = 158,
            IncorrectSelectorErrorMultiplePathsForRep = 159,
            IncorrectSelectorMultipleRules = 160,
            IncorrectSelectorNoRule = 161,
            IncorrectSelectorParamInvalidMountPoint = 162,
            IncorrectSelectorParamRepDoesntexist = 163,
            IncorrectSelectorParamRepServerCannotBeReached = 164,
            IncorrectSelectorParamRepnameCantBeEmpty = 165,
            Incorrectspec = 166,
            InsensitiveDuplicatedItem = 167,
            IntervalMerge = 168,
            InvalidCharsInName = 169,
            InvalidExpansionRule = 170,
            InvalidExpansionRuleRepNotMatch = 171,
            InvalidFieldError = 172,
            InvalidFormatString = 173,
            InvalidMergeDstBrSpec = 174,
            InvalidMergeDstSpec = 175,
            InvalidMergespec = 176,
            InvalidMountPoint = 177,
            InvalidMoveDstPriv = 178,
            InvalidWorkingMode = 179,
            IsNotAnXlink = 180,
            ItemAlreadyExistsOnWkWithDifferentTypeDir = 181,
            ItemAlreadyExistsOnWkWithDifferentTypeFile = 182,
            ItemAlreadyLocked = 183,
            ItemAlreadyLockedOnMergeFromHead = 184,
            ItemCannotBeFoundOnRep = 185,
            ItemLockOutOfDateOnMergeFromHead = 186,
            ItemNameField = 187,
            ItemPathField = 188,
            JustNow = 189,
            LockCopiedItemsNotSupported = 190,
            LogOnPrivateNotCsRep = 191,
            LsItemNotFound = 192,
            LsItemNotFoundSelector = 193,
            MainBranchesNotAllowed = 194,
            Merge = 195,
            MergeNeeded = 196,
            MergeRequestMergeChangesetRequiresMergedStatus = 197,
            MergeToFileConflictResolutionDuplicatedPath = 198,
            MergeToFileConflictResolutionNeedsKeepOrResultFile = 199,
            MergeToFileConflictResolutionNotAFileConflict = 200,
            MergeToFileConflictResolutionResultFileNotAbsolute = 201,
            MergeToFileConflictResolutionResultFileNotReadable = 202,
            MergeToFileConflictResolutionUnknownKeep = 203,
            MergeToFileConflictResolutionWithoutPath = 204,
            MergeToFileConflictResolutionsFileNotReadable = 205,
            MergeToFileConflictResolutionsInvalidJson = 206,
            MergeToFileConflictResolutionsMissingList = 207,
            MergeToFileConflictResolutionsRequireMergeTo = 208,
            MergeToPendingDirectoryConflicts = 209,
            MergeToPendingFileConflicts = 210,
            MergeWithChgInsideMissingNotAllowed = 211,
            MergetoolsUncorrectDefined = 212,
            MinutesAgo = 213,
            OneMinuteAgo = 214,
            MissingUserOrPassword = 215,
            MissingUserOrPasswordOrToken = 216,
            MissingUserOrToken = 217,
            MkNameField = 218,
            MkbranchParentnotfound = 219,
            Months = 220,
            MonthsAgo = 221,
            OneMonthAgo = 222,
            MultipleWorkspaceNotAllowed = 223,
            MustBeOnSameRep = 224,
            NewerWorkspaceVersion = 225,
            NoContentToCompare = 226,
            NoDifftoolDefined = 227,
            NoElementFound = 228,
            NoMergesInProgress = 229,
            NoMergetoolDefined = 230,
            NoMountPointForMultirepQuery = 231,
            NoPathBetweenCsets = 232,
            NoProvidersForOrganization = 233,
            NoSuchCodeReview = 234,
            NoSuchCodeReviewStatus = 235,
            NoSuchComment = 236,
            NoSuchCommentType = 237,
            NoSuchGroup = 238,
            NoSuchMergeRequestStatus = 239,
            NotChange = 240,
            NotValidCmPath = 241,
            /// <summary>
            /// Title-casing yields "Oauth" rather than "OAuth", so no legacy key can map to this
            /// member either.
            /// </summary>
            OAuthSignInCheckMessage = 242,
            ObjectNameField = 243,
            OnlyOneRepRuleByRep = 244,
            ParentRevisionNotFound = 245,
            PartialSwitchToLabelErrorNotSupported = 246,
            PartialWkWxlinkCannotBeEditedTargetOnExpandedBr = 247,
            PartialWkWxlinkCannotBeEditedTargetOnSameBr = 248,
            PendingDirectoryConflict = 249,
            PendingDirectoryConflicts = 250,
            PrivDirDiff = 251,
            ProfileNameAlreadyExists = 252,
            RepCannotBeLoadedInsideItself = 253,
            RepNameField = 254,
            RepSpecField = 255,
            RepositoryLoadedTwiceOnWk = 256,
            RestorePathShouldNotExist = 257,
            RetrievingOrgsProgress = 258,
            RevdatanotfoundForSpec = 259,
            RevertToCurrentRev = 260,
            ReviewNameField = 261,
            RevisionCannotBeFoundOnRep = 262,
            SecondsAgo = 263,
            SecuredPathField = 264,
            SecuredPathTagField = 265,
            SelectorCsetZeroRootCannotBeLoaded = 266,
            SelectorRepNotFound = 267,
            SelectorTreeContentCannotBeLoaded = 268,
            ShelveIdGreaterThanZero = 269,
            SubtractiveIntervalMerge = 270,
            SubtractiveMerge = 271,
            SupportBundleAdding = 272,
            SwitchOperationNotSupported = 273,
            SwitchSelectorErrorMultiplePathsInRule = 274,
            SwitchSelectorErrorNoRepFound = 275,
            SwitchSelectorErrorNoRepFoundOnlyOneRule = 276,
            SwitchSelectorErrorObjectsOnSameRep = 277,
            SyncBranchWithMultipleHeads = 278,
            SyncBranchesWithMultipleHeads = 279,
            TriggerNameField = 280,
            TwoRulesForSameBranchError = 281,
            UnableToOpen = 282,
            UndeleteNotSupported = 283,
            UnexpectedError = 284,
            UnexpectedErrorOnServer = 285,
            UnreachableServer = 286,
            UnrecognizedLanguage = 287,
            UnsupportedMergeType = 288,
            UnsupportedWorkingModeArgument = 289,
            UpPasswordCorrupt = 290,
            UpdateWkContentError = 291,
            UserDefinedExpansionRuleSuffix = 292,
            UsingDefaultConfiguration = 293,
            WkConfigurationDirAlreadyChanged = 294,
            WkConfigurationFileAlreadyChanged = 295,
            WkConfigurationItemAlreadyLoaded = 296,
            WkConfigurationPathAlreadyInUse = 297,
            WkConfigurationRootAlreadyChanged = 298,
            WkNameField = 299,
            WkPathField = 300,
            WktreeCorrupt = 301,
            WorkspacePathNotResolved = 302,
            WorkspaceWithChangesApplingLabel = 303,
            WrongConflictToResolve = 304,
            WrongPercentValue = 305,
            WrongResolutionInfo = 306,
            WrongResolutionOption = 307,
            XlinkCsetNotFound = 308,
            XlinkRootNotFound = 309,
            Years = 310,
            YearsAgo = 311,
            OneYearAgo = 312,
            /// <summary>
            /// From here to the end, members are no longer in alphabetical order, but each still
            /// takes the next value in sequence.
            /// </summary>
            RevisionToReloadNotFound = 313,
            InvalidEncryptionMethod = 314,
            MissingEncryptionPassword = 315,
            EmptyEncryptionPassword = 316,
            MissingEncryptionServer = 317,
            EmptyEncryptionServer = 318,
            MkworkspaceDynamicIncorrectTreespec = 319,
            MkworkspaceDynamicTreespecNotfound = 320,
            MkworkspaceDynamicAlreadyExists = 321,
            WkDynamicSingleNotMountedYet = 322,
            WkDynamicMultipleNotMountedYet = 323,
            IsnotWk = 324,
            CmdPatchFileNotFound = 325,
            /// <summary>
            /// ConvertLegacyResxKeyToName strips underscores, so it can never produce these four
            /// names; they are reachable only by direct reference.
            /// </summary>
            Key_AttrNotExist = 326,
            Key_AttrTypeWrong = 327,
            Key_AttrTypeWrongValue = 328,
            Key_Unrecognized = 329,
            Seconds = 330,
            Minutes = 331,
            Hours = 332,
            CantUnarchiveNotArchivedRevision = 333,
            /// <summary>
            /// The next unused value is 335. Reusing a value would give two names one number, and
            /// ToString on that number would return only one of them.
            /// </summary>
            CmdGenericItemdoesnotexist = 334,
        }

        /// <summary>
        /// Only records the culture and drops the cached translator. The localization file is not
        /// read until the next lookup, and the change is seen by every later GetString in the
        /// process.
        /// </summary>
        public static void SetLanguage(string language)
        {
            mLanguage = language;
            // Without clearing this, GetTranslator would keep returning the translator built for
            // the previous language.
            mTranslator = null;
        }

        /// <summary>
        /// The translated text becomes the composite format string, so its placeholders must fit
        /// args: a text containing {1} with a single argument throws FormatException, and literal
        /// braces must be escaped. When no translation exists, the format is the bare member name,
        /// which has no placeholders, so args are silently dropped.
        /// </summary>
        public static string GetString(Name name, params object[] args)
        {
            return string.Format(GetString(name), args);
        }

        /// <summary>
        /// Returns the member name, for example "BusyWorkspace", when the translator yields null or
        /// an empty string. Callers therefore always get non-empty text, and a missing entry shows
        /// up as its key instead of a blank.
        /// </summary>
        public static string GetString(Name name)
        {
            string translation = GetTranslation(name);

            return string.IsNullOrEmpty(translation) ?
                name.ToString() : translation;
        }

        /// <summary>
        /// Lowers the key, title-cases it, strips underscores, then parses it case-sensitively.
        /// Tracing "CHANGELIST_ADDTO_BUILTINMERGE_EX": lowered to
        /// "changelist_addto_builtinmerge_ex", title-cased to "Changelist_Addto_Builtinmerge_Ex",
        /// joined to "ChangelistAddtoBuiltinmergeEx", which is member 48. A null key fails at
        /// ToLower with NullReferenceException.
        /// </summary>
        public static Name ConvertLegacyResxKeyToName(string oldKey)
        {
            CultureInfo invariantCulture = CultureInfo.InvariantCulture;

            // ToTitleCase leaves words that are entirely upper case untouched, so the key is
            // lowered first. The underscore counts as a word break, which is what capitalizes each
            // segment.
            string keyCase = invariantCulture.TextInfo.ToTitleCase(
                oldKey.ToLower(invariantCulture));

            string enumKey = keyCase.Replace("_", string.Empty);
            // Enum.Parse throws ArgumentException when no member matches, and with ignoreCase
            // false it requires exact casing. It also accepts numeric strings: "12" passes through
            // the steps above unchanged and parses to BusyWorkspace, while a number outside 0 to
            // 334 returns an undefined value without throwing.
            return (Name)System.Enum.Parse(typeof(Name), enumKey, false);
        }

        /// <summary>
        /// Every lookup goes through the shared translator; FILE_NAME and mLanguage matter only if
        /// it has to be built now.
        /// </summary>
        static string GetTranslation(Name name)
        {
            return GetTranslator(FILE_NAME, mLanguage).Translate(name);
        }

        /// <summary>
        /// Builds the translator on first use and after each SetLanguage, then reuses it. While a
        /// cached instance exists, both arguments are ignored.
        /// </summary>
        static LocalizationTranslator<Name> GetTranslator(
            string fileName,
            string culture)
        {
            if (mTranslator == null)
            {
                // If SetLanguage has not run yet, mLanguage is still null, and that null is the
                // culture passed here.
                mTranslator = LocalizationTranslator<Name>.
                    BuildFromLocalizationFile(fileName, culture);
            }
            return mTranslator;
        }

        /// <summary>
        /// Both fields are static, so one SetLanguage call changes the language for all later
        /// lookups everywhere in the process.
        /// </summary>
        static string mLanguage;
        static LocalizationTranslator<Name> mTranslator;

        /// <summary>
        /// Base name of the localization file handed to LocalizationTranslator; changing it points
        /// every lookup at a different file.
        /// </summary>
        const string FILE_NAME = "clientcommon";
    }
}
