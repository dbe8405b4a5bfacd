/*
 * Declares the class CommonTypesLocalization, which holds an empty public constructor and a nested
 * enum, Name, that is a flat list of identifiers. No enum member is given an explicit value, so
 * the C# compiler numbers them from 0 upward in the order they are written. Each member's integer
 * value is therefore its position in the list, and moving, removing or inserting a member
 * renumbers every member after it. The type holds no state and runs no logic; it only supplies
 * named constants, reached as CommonTypesLocalization.Name without creating an instance.
 */
namespace Codice.CM.Common {
    
    public partial class CommonTypesLocalization {
        
        /// <summary>
        /// The constructor takes no arguments and runs no statements, so it behaves like the
        /// default constructor the compiler would otherwise supply. Declaring it explicitly keeps a
        /// public parameterless constructor available even if a constructor with parameters is
        /// later added to the class, because the compiler stops generating the default one once any
        /// constructor is written. No field is shown, so an instance made here carries no state of
        /// its own.
        /// </summary>
        public CommonTypesLocalization() {
        }
        
        /// <summary>
        /// Name uses the default underlying type int and has no Flags attribute. Its members are
        /// plain sequential numbers: the first is 0 and each later one is one more than the member
        /// before it. Casting any int to Name compiles and runs without error, even one outside the
        /// declared range. For such a value Enum.IsDefined returns false and ToString prints the
        /// bare number instead of a member name. A switch statement over Name gets no compiler
        /// error when a member is added, so adding a member here does not by itself flag switches
        /// that never handle it.
        /// </summary>
        [System.Reflection.ObfuscationAttribute(Exclude=true)]
        public enum Name {
            
            /// <summary>
            /// As the first member this takes the value 0, so default(Name) and any Name field or
            /// array element left unassigned compare equal to it. Code cannot tell an unset Name
            /// apart from this member by value alone. Moving another member above it would hand the
            /// zero value, and with it the role of default, to that other member.
            /// </summary>
            AccessTokensAdminAllowlistNotSupportedByServer,
            
            /// <summary>
            /// Worked example of the numbering: this is the second member, so its value is 0 + 1 =
            /// 1. The member after it is 2, and the fourth member,
            /// AccessTokenLifetimeExceedsMaximum, is 3. Casting (Name)1 yields this member, and
            /// ToString on it returns its exact identifier.
            /// </summary>
            AccessTokensAdminListallNotSupportedByServer,
            
            AccessTokensAllowedForAllUsers,
            
            /// <summary>
            /// The values are counters, not bit flags, so combining members with the | operator
            /// does not keep both. For example, AccessTokensAllowedForAllUsers (2) |
            /// AccessTokenLifetimeExceedsMaximum (3) gives 3, which is indistinguishable from
            /// AccessTokenLifetimeExceedsMaximum alone. Other combinations can land on an unrelated
            /// member's value or on a number no member has.
            /// </summary>
            AccessTokenLifetimeExceedsMaximum,
            
            AccessTokensNotEnabled,
            
            AccessTokensSeidNotPresentInAllowlist,
            
            /// <summary>
            /// AclNotFound is the seventh member and so has the value 6, and (Name)6 converts back
            /// to it. If a new member were inserted anywhere above it, AclNotFound would become 7
            /// and every member below it would shift by one as well. Source that refers to members
            /// by name still compiles and behaves the same. Any integer form of a Name that was
            /// saved or sent before the change would then map to a different member.
            /// </summary>
            AclNotFound,
            
            ActivateUserNotInLicenseList,
            
            AddMoveConflict,
            
            AdminCmdReadonlyInvalidAction,
            
            AdminCommandNotAllowedOnCloud,
            
            AdminCommandNotValid,
            
            AlreadyCoInWkOrPrivate,
            
            AttAlreadyExists,
            
            AttNotFound,
            
            AttrNotFound,
            
            AvailableLdapTypes,
            
            AzureMaxDbSize,
            
            BackOpNoGuiControl,
            
            BadDomainSyntax,
            
            BadFormatSeidData,
            
            BisyncWrongBranchName,
            
            BitmapTooBig,
            
            BrNotFound,
            
            /// <summary>
            /// BrNotFound just above is 23, and ParentBranchNotFound is 24. The list is only
            /// roughly alphabetical, as this member and the two after it show. Sorting the members
            /// to tidy the list would renumber most of them, with the same effect on integer forms
            /// as an insertion, while leaving every reference by name intact.
            /// </summary>
            ParentBranchNotFound,
            
            ParentBranchWithoutHead,
            
            ShelveIsNotAValidBranchBase,
            
            BranchAlreadyExists,
            
            BranchPromoteConflict,
            
            BranchPromoteHasChildren,
            
            BranchPromoteNoParent,
            
            CannotArchiveNotUploadedRevision,
            
            CannotCheckSecurityPathInIncompleteCset,
            
            CannotConnectRepserver,
            
            CannotCreateIostatsFolder,
            
            CannotCreateSymlink,
            
            CannotCreateWindowsSymlink,
            
            CannotCreateXlink,
            
            CannotDecryptData,
            
            CannotDeleteChangesetItemsLocked,
            
            CannotDeleteChangesetShelvesetDependsOnIt,
            
            CannotDeleteChangesetChangesetDependsOnIt,
            
            CannotDeleteChangesetEmptyBranchDependsOnIt,
            
            CannotDeleteChangesetLabelPointsToIt,
            
            CannotDeleteChangesetIsMergeSource,
            
            CannotDeleteChangesetIsIntervalMergeSource,
            
            /// <summary>
            /// Members are numbered purely by position, so this member's value is 46 regardless of
            /// what its name mentions. Nothing in the enum ties a member's value to any number that
            /// appears in its identifier.
            /// </summary>
            CannotDeleteChangesetIsChangesetZero,
            
            CannotDiffDstCsetNotComplete,
            
            CannotDiffSourceCsetNotComplete,
            
            CannotEditXlink,
            
            CannotEditXlinkRepository,
            
            CannotEditXlinkType,
            
            CannotEditXlinkWithChanges,
            
            CannotMoveChangesetsItemsLocked,
            
            CannotReleaseLocks,
            
            CannotRemoveIostatsFolder,
            
            CannotRetrieveArchivedData,
            
            CannotRetrievePurgedData,
            
            CannotSaveDataNotCo,
            
            CannotUpdateAssigneeWithMultipleReviewers,
            
            CannotUpdateWorkspaceOutOfDate,
            
            CannotUndoAdded,
            
            CannotUndoCopied,
            
            CannotUndoMoved,
            
            CannotUseProjectRepos,
            
            CantCheckSecurityRevisions,
            
            CantCheckinSameData,
            
            CantCheckout,
            
            CantCheckoutExclusive,
            
            CantConnectServer,
            
            CantConvertSid,
            
            CantDeleteDirectoryWithCheckouts,
            
            CantDiffBinaryFiles,
            
            CantDiffBinaryFilesGeneric,
            
            CantFindParentBranch,
            
            CantLabelCheckedoutRevision,
            
            CantLabelRevisionWithChangesetlabel,
            
            CantLoadRootItem,
            
            CantLocateChangesetToMoveInDatabase,
            
            CantLocateChangesetToDeleteInDatabase,
            
            CantLocateMergeSourceChangesetInDatabase,
            
            CantLocateMergeDestinationChangesetInDatabase,
            
            CantLocateMergeDestinationChangesetInDatabaseTryUpdateWk,
            
            CantLocateObjectInRep,
            
            CantLocateParentRevisionForItem,
            
            CantLocateRevisionForItem,
            
            CantLocateRevisionForItemNotRestore,
            
            CantLocateSelectorForItem,
            
            CantOverwriteControlledItems,
            
            CantReadOrCreateFile,
            
            CantRemoveBranchWithChangesets,
            
            CantRemoveBranchWithChildBranches,
            
            CantRemoveCheckedOut,
            
            CantRestoreInDifferentRep,
            
            CantRestoreRepositoryWithDifferentHierarchy,
            
            CantRetrieveSymlinkTarget,
            
            CantRetrieveWktree,
            
            CantRevertRootItem,
            
            CantSetAclItemsRevs,
            
            CantSetDirType,
            
            CantSpecifyABranchBaseForMainBranch,
            
            CantSpecifyBranchAsBaseForBranch,
            
            CantSpecifyBranchBaseOnSameBranch,
            
            CantSpecifyChangesetBaseOnSameBranch,
            
            CantSpecifyCsetAsBaseForBranch,
            
            CantSpecifyrevnoWithsmartbranch,
            
            CantUseRegularlabelAsSmartbranchStartingpoint,
            
            ChangeDeleteConflict,
            
            ChangeMustBeSelected,
            
            ChangepasswordCommandNotAvailable,
            
            ChangepasswordCommandNotAvailableOnServer,
            
            ChangesetAlreadyExists,
            
            ChangesetDoesntexist,
            
            ShelveDoesntexist,
            
            ChangesetIsNotANumber,
            
            ChangesetMoveDstBranchNotEmpty,
            
            CheckinRevNoCo,
            
            CheckinNotLoadedItem,
            
            ChooseLanguage,
            
            ChooseType,
            
            ChooseWorkingMode,
            
            CiMissingRevisionData,
            
            ClientCallcontextNotavailable,
            
            ClientVersionDoesntMatch,
            
            ClientVersionTooOldForHashAlgorithm,
            
            ClientVersionTooOldForHashAlgorithmShelveChanges,
            
            ClientWillClose,
            
            CloudForbiddenError,
            
            CmdCantMove,
            
            CmdCantMoveSamePath,
            
            CmdCantMoveDstIsSubfolderSrc,
            
            CmdDirPrivate,
            
            CmdErrorGetrepositoryserver,
            
            CmdErrorItemInCi,
            
            CmdErrorPrivateItem,
            
            CmdErrorPrivatePath,
            
            /// <summary>
            /// CmdGenericItemdoesnotexist (136) and the next member, CmdItemDoesNotExist (137), are
            /// separate members with separate values even though their names read alike. Merging
            /// them into one would remove a value and shift every member after them down by one.
            /// Code written against either name would then need updating, since only one identifier
            /// would remain.
            /// </summary>
            CmdGenericItemdoesnotexist,
            
            CmdItemDoesNotExist,
            
            CmdErrorLabelIncorrectmarkerspec,
            
            CommentOutOfDate,
            
            CommentTooLong,
            
            CommitFailedAndRollback,
            
            CommonAncestorSameItem,
            
            CommonAncestorSameRev,
            
            ConfiguringLanguage,
            
            ConfiguringLdap,
            
            ConfiguringUp,
            
            ConfiguringWorkingMode,
            
            ConflictCannotBeApplied,
            
            ContentMustBeUndoCheckedout,
            
            ControlInManager,
            
            ControlNotPrepared,
            
            CouldGetInstanceOf,
            
            CouldntGetRepositoryFromPath,
            
            CouldntLoadAsm,
            
            CsNotFound,
            
            CycleMoveConflict,
            
            DatabaseInfoMoreThanOneRow,
            
            DeactivateUserNotInLicenseList,
            
            DeleteBlobError,
            
            GetSizeBlobError,
            
            DestNotFound,
            
            DestinationAlreadyExist,
            
            DestinationDirectoryMustBeCheckedoutToMove,
            
            DestinationMustBeCheckedin,
            
            DirIdentical,
            
            DirectoryAlreadyExists,
            
            DirectoryNotExist,
            
            DivergentMoveConflict,
            
            DoesNotExist,
            
            DomainNotAvailable,
            
            DuplicatedArg,
            
            ElementIsNotCi,
            
            ElementIsNotCo,
            
            /// <summary>
            /// English is 174; Spanish, much further down, is 502. Like every other member, their
            /// values come only from their positions. Nothing in the enum groups them, orders them
            /// relative to each other, or associates them with any culture setting.
            /// </summary>
            English,
            
            ErrorCantCreateDatabase,
            
            ErrorCantImportInvalidPackage,
            
            ErrorCantReplicateSameRepository,
            
            ErrorCreatingBranchBaseNoCsetOnParentBranch,
            
            ErrorDatabaseOpen,
            
            ErrorExecutingQuery,
            
            ErrorExecutingUpgradeCommand,
            
            ErrorIncorrectRepserverspec,
            
            ErrorLinkingMergeNoChangeset,
            
            ErrorLinkingMergeNoLink,
            
            ErrorNotValidTriggerType,
            
            ErrorOperation,
            
            ErrorOwnerNull,
            
            ErrorReadingRemotingFile,
            
            ErrorRemotingFileNotExist,
            
            ErrorServerconfighaserrors,
            
            ErrorServerconfignotfound,
            
            ErrorSettingItemAttributes,
            
            ErrorSpecifiedBranchbasealreadyexists,
            
            ErrorTriggerException,
            
            ErrorTriggerResult,
            
            EverybodyKey,
            
            EvilTwinConflict,
            
            FailConnectionRepServer,
            
            FailedCreateWorkspace,
            
            FetchWithNoDataNotSupported,
            
            FileAlreadyExists,
            
            FilesIdentical,
            
            FindSortingPaginationNotSupported,
            
            FipsCompliantServerEncryptionNoAllowed,
            
            FormatAndXmlModifiersIncompatible,
            
            GameUiCheckinConflictsError,
            
            GameUiCiHeadOutOfDateError,
            
            GameuiCiInsideUnresolvedXlinkNotAllowed,
            
            GetClientContext,
            
            GetRevinfo,
            
            GenericException,
            
            GenericInvalidCredentials,
            
            GitConnectionDoesntExist,
            
            GitServerAddressNotAllowed,
            
            GitWorkspacePushFailed,
            
            HideUnhideBranchNotSupported,
            
            HydrateNotSupported,
            
            IncompatibleAuthModes,
            
            IncorrectAttClientSpec,
            
            IncorrectBrClientSpec,
            
            IncorrectBrSpec,
            
            IncorrectCsClientSpec,
            
            IncorrectLbClientSpec,
            
            IncorrectRepClientSpec,
            
            /// <summary>
            /// IncorrectSpec (225) and the next member, Incorrectspec (226), differ only in the
            /// case of one letter. C# identifiers are case-sensitive, so both are legal and
            /// distinct, and ToString returns each with its own spelling. A case-insensitive
            /// Enum.Parse or string comparison treats the two names as equal, so only
            /// case-sensitive lookups keep them apart.
            /// </summary>
            IncorrectSpec,
            
            Incorrectspec,
            
            InvalidChildrenitemchangetype,
            
            InvalidConnectionEncoding,
            
            InvalidCredentials,
            
            InvalidCsetToLabel,
            
            InvalidCulture,
            
            InvalidDatabaseVersion,
            
            InvalidDb,
            
            InvalidDiffchildtype,
            
            InvalidDomain,
            
            InvalidEncoding,
            
            InvalidHashAlgorithmType,
            
            InvalidHashLength,
            
            InvalidLanguage,
            
            InvalidLdapConfigData,
            
            InvalidLdapType,
            
            InvalidModuleName,
            
            InvalidOption,
            
            InvalidOrganizationType,
            
            InvalidOs,
            
            InvalidParameter,
            
            InvalidParameterRange,
            
            InvalidRevisionType,
            
            InvalidServer,
            
            InvalidServerFormat,
            
            InvalidSname,
            
            InvalidUpConfigData,
            
            InvalidValue,
            
            InvalidWorkingMode,
            
            InvalidWorkingModeConf,
            
            InvalidWorkingModeWinseid,
            
            IsnotFile,
            
            IsnotWk,
            
            ItemAlreadyLoadedOnTree,
            
            ItemCannotBeFoundOnTree,
            
            ItemCannotBeMovedInsideItself,
            
            ItemCantBeFoundOnDir,
            
            ItemExists,
            
            ItemHandlerNotFound,
            
            ItemIsnotInWk,
            
            ItemLoadedTwiceOnTree,
            
            ItemLockOutOfDate,
            
            ItemMustBeUndoCheckedout,
            
            ItemNotFound,
            
            ItemNotFoundInDirectory,
            
            ItemNotFoundInTree,
            
            ItemNotFoundOnVirtualAncestor,
            
            ItemRevisionCantBeFoundOnCset,
            
            ItempathNotInWk,
            
            ItemsAlreadyLocked,
            
            ItemSmartLockDifferentBranchOutOfDate,
            
            ItemSmartLockRetainedOutOfDate,
            
            LabelDoesntexist,
            
            LbNotFound,
            
            LdapAccountLocked,
            
            LdapDomain,
            
            LdapEmptyPassword,
            
            LdapException,
            
            LdapPassword,
            
            LdapPort,
            
            LdapReconnectException,
            
            LdapServer,
            
            LdapUser,
            
            LicenseDateExpired,
            
            LicenseDaysExpired,
            
            LicenseNotFound,
            
            LicenseRemotelyDisabled,
            
            LicenseVersionInvalid,
            
            /// <summary>
            /// Values here continue the same unbroken count, so this member is 294. No member
            /// anywhere in the list skips a number or repeats one, which is what lets a value be
            /// traced back to a member by counting its position.
            /// </summary>
            ListLocksByRepNotSupported,
            
            LkNotFound,
            
            LoadSpec,
            
            LoadedTwiceConflict,
            
            MergeBrNecessary,
            
            MergeDestRevNotCo,
            
            MergeCouldNotCheckRules,
            
            MergeDidNotSatisfyRulesSrcBranchWasNotReviewed,
            
            MergeDidNotSatisfyRulesNoMatch,
            
            MergeDidNotSatisfyRulesNotFromChildren,
            
            MergeDidNotSatisfyRulesNotFromParent,
            
            MergeDstMustBeCo,
            
            MergeNeeded,
            
            MergeNotLocateDestRev,
            
            MergeOpsCannotBeApplied,
            
            MergeToFoundConflicts,
            
            MergeToFoundEncryptedConflicts,
            
            MergeTypeNotFound,
            
            MergeUpdateWithLocallyChanged,
            
            MergeWithNotLoadedDestRev,
            
            MigratedOrganizationGenesisIdMismatch,
            
            MissingExternalStorageConfiguration,
            
            MissingOrganization,
            
            MkAlreadyExists,
            
            MsgError,
            
            MsgNoSelector,
            
            NoApplicationToOpen,
            
            NoCoBrFound,
            
            NoCommonAncestor,
            
            NoCommonAncestorBasedOnId,
            
            NoContactRepInSelector,
            
            NoDataInDomain,
            
            NoDatabaseConfiguration,
            
            NoDomainControllerInAdworkingmode,
            
            NoPortInRemotingFile,
            
            NoPreviousRevisionAvailable,
            
            NoRepForClientSpec,
            
            NoRootRevision,
            
            NoRowsInQuery,
            
            NoSelectorOnWks,
            
            NoSuchObject,
            
            NoSuchUser,
            
            NoWorkspaceSelected,
            
            NotChangedInCurrentWorkspace,
            
            NotEmptyIostatsFolder,
            
            NotEnoughDiskSizeIostatsFolder,
            
            NotFoundGroupInGroupList,
            
            NotFoundUserInUserList,
            
            NotGroupedUsersKey,
            
            NotImplementedYet,
            
            NotLoaded,
            
            NotValidDirectoryconflicttype,
            
            NotValidFileconflictty,
            
            NotValidQuery,
            
            NotValidSpecializedtype,
            
            NullPath,
            
            NullRevInfoNoSelector,
            
            ObjectLocked,
            
            WorkspaceLocked,
            
            ObjectWithoutGuid,
            
            OidcStateAuthenticationPending,
            
            SamlStateAuthenticationPending,
            
            OnlyAdminCanAcceptCert,
            
            OnlyAdminCanExecuteAdminCommand,
            
            OnlyAdminCanFetchWithNoData,
            
            OnlyAdminCanCreateRemoveLocks,
            
            OnlyAdminCanRenewLicense,
            
            OnlyAdminCanSetServerEncryption,
            
            OnlyOneRevisionAvailable,
            
            OperationCanceled,
            
            OperationNotApplicableToWorkspaces,
            
            OrganizationAlreadyExists,
            
            OrganizationDbCannotBeCreated,
            
            OrganizationDoesNotExist,
            
            OrganizationIsDisabled,
            
            OrganizationIsDeleting,
            
            OrganizationIsMigrating,
            
            OrganizationIsMissing,
            
            OrganizationInvalidStatus,
            
            OrganizationMembersEmpty,
            
            OrganizationWithIdDoesNotExist,
            
            OrganizationsFileNotFound,
            
            OrphanFoldersDetected,
            
            OrphanTransaction,
            
            OwnerKey,
            
            ParameterNotPresent,
            
            ParentCo,
            
            ParentCoToRemove,
            
            ParentCoToRestore,
            
            ParentDirectoryMustBeCheckedoutToMove,
            
            ParentNotInRep,
            
            ParentRepositoryDoesNotExist,
            
            PathAlreadyExistsBranchesCreate,
            
            PathAlreadyExistsBranchesUpdate,
            
            PathAlreadyExistsTagCreate,
            
            PathAlreadyExistsTagUpdate,
            
            PathNotInRep,
            
            PathSpecMultipleMatches,
            
            ProblemLoadingExtension,
            
            PrunedMergeLocalChgsCannotBeApplied,
            
            PrunedDiffNotAllowed,
            
            PrunedDiffLocalChgsCannotBeApplied,
            
            PrunedTreeNotAllowed,
            
            PurgeCanOnlyBeExecutedByItsOwner,
            
            PurgeCanOnlyBeDeletedByItsOwner,
            
            PushAllNotAllowedWithMissingData,
            
            PushBrNotAllowedWithMissingData,
            
            ReadBlobError,
            
            RemotingFileCorrupt,
            
            RenameModuleDifferentRep,
            
            RenameModuleWithoutModuleName,
            
            RepAlreadyExists,
            
            RepCannotBeMovedInsideItself,
            
            RepDoesntExist,
            
            RepDoesntHaveRootItem,
            
            RepNeeded,
            
            RepNotFound,
            
            RepNotMatched,
            
            RepdbDoesntExist,
            
            RepdbIdIncorrect,
            
            RepdbNameIncorrect,
            
            ReplicationBrCantbelinked,
            
            ReplicationBrParentCantbelinked,
            
            ReplicationChangesetdoesntexist,
            
            ReplicationCsetBranchCantbelinked,
            
            ReplicationCsetCantbelinked,
            
            ReplicationCsetParentCantbelinked,
            
            ReplicationCsetRootrevCantbelinked,
            
            ReplicationDataCorrupted,
            
            ReplicationDataEof,
            
            ReplicationDirRevCantbelinked,
            
            ReplicationErrorTryingtosetupauthdatafromfileFiledoesntexist,
            
            ReplicationErrorTryingtosetupauthdatafromfileNodata,
            
            ReplicationErrorWrongauthmode,
            
            ReplicationErrorWrongentryintranslationtable,
            
            ReplicationItemCantbelinked,
            
            ReplicationLabelCantbelinked,
            
            ReplicationLinkCantbelinked,
            
            ReplicationMsgBranchRenamed,
            
            ReplicationMsgLabelRenamed,
            
            ReplicationParentbranchdoesntexist,
            
            ReplicationRevCsetCantbelinked,
            
            ReplicationRevItemCantbelinked,
            
            ReplicationRevParentCantbelinked,
            
            RepositoriesDontMatch,
            
            RepositoryWasntUpgradedCorrectly,
            
            RepspecsDontMatch,
            
            RequestWkNotFound,
            
            ResolvespecItemNotFound,
            
            RestoreItemidAlreadyExists,
            
            RestoreItemnameAlreadyExists,
            
            RevIsNotANumber,
            
            RevNoCreated,
            
            RevNotCreatedForCopy,
            
            RevNotFoundInRep,
            
            RevisionCantBeFound,
            
            RevisionLoadedTwiceOnTree,
            
            RevisionNotCo,
            
            RevisionToReloadNotFound,
            
            ReviewerGroupMemberStatusUpdateNotSupported,
            
            RevtreeNoRevsToShow,
            
            RollbackMigratedOrganizationNameMismatch,
            
            RollbackMigratedOrganizationInvalid,
            
            RootitemNumLocated,
            
            SaveBeforeAdd,
            
            ScriptVersionNotValid,
            
            SecuredPathMovedCollission,
            
            SecurityAccessTokenExpired,
            
            SecurityAccessTokenDoesNotExist,
            
            SecurityCantActivateUser,
            
            SecurityCantArchive,
            
            SecurityCantCreateAccessToken,
            
            SecurityCantDeactivateUser,
            
            SecurityCantInheritItself,
            
            SecurityCantMergeChange,
            
            SecurityCantUpdateReviewStatus,
            
            SecurityCantRevealAccessToken,
            
            SecurityCantRunExecquery,
            
            SecurityIdUnknown,
            
            SecurityIncompatibleObjects,
            
            SecurityInvalidPassword,
            
            SecurityTokenExpired,
            
            SecurityNewParentInheritsFromChild,
            
            SecurityNoPermForOperation,
            
            SecurityNoPermForPathOperation,
            
            SecurityNoPermForRepoOperation,
            
            SecurityNoPermToCreateSuchSecuredPath,
            
            SecurityObjectDoesntHaveAcl,
            
            SecuritySeidIsInherited,
            
            SecuritySeidNotInAclCantRemove,
            
            SecurityUserGroupUnknown,
            
            SecurityGroupUnknown,
            
            SecurityUserInactive,
            
            SecurityUserUnknown,
            
            /// <summary>
            /// SelFewInfo is 488 and SelFewInfo2 is 489. The trailing digit is just part of the
            /// second identifier and has no bearing on its value, which, as everywhere in this
            /// enum, comes only from its place in the list.
            /// </summary>
            SelFewInfo,
            
            SelFewInfo2,
            
            SelNotHaveCo,
            
            SelectorhandlerNoWkMatchRequest,
            
            SelectorhandlerNoWkidMatch,
            
            ServerEncryptionAlreadyDefined,
            
            ServerEncryptionNeeded,
            
            ServerEncryptionWrongKey,
            
            ServiceNotInitialized,
            
            SetRepositoryHashingAlgorithmNotSupportedByServer,
            
            ShellParserQuoteError,
            
            SizelimitExceeded,
            
            SotSpecDoesNotExist,
            
            SourceSameAsDest,
            
            /// <summary>
            /// Spanish is the 503rd member, hence 502, because counting starts at 0 with the first
            /// member. A value in this range cast to Name and printed with ToString shows the
            /// identifier here rather than a number.
            /// </summary>
            Spanish,
            
            SrcNotFound,
            
            SwitchSelectorErrorInvalidRule,
            
            SyncAttributeUnparseable,
            
            SyncMissingParentChangeset,
            
            SyncMissingParentChangesets,
            
            SyncReplicaDifferentSources,
            
            TaskUrlNotValid,
            
            TestConnectionNotAvailable,
            
            TooManyFailedAuthenticationAttempts,
            
            TreeCantAddDuplicatedName,
            
            TriggerErrorMsg,
            
            TriggerInvalidPosition,
            
            TriggerNotExists,
            
            TryingToLockTwice,
            
            UnexpectedError,
            
            UnexpectedUnknownErrorOnServer,
            
            UnityOrgPermissionsInheritanceChangesNotAllowed,
            
            UnityOrgPermissionsOverrideNotAllowed,
            
            UnityOrgProjectRepOperationNotAllowed,
            
            UnityOrgSecurityOperationNotAllowed,
            
            UnknownHashAlgorithmType,
            
            UpCantAddGroupToItself,
            
            UpCantCreateNewGroupWithMembers,
            
            UpCorruptGroupInfo,
            
            UpCorruptUserInfo,
            
            UpGroupAlreadyContainsGroup,
            
            UpGroupAlreadyContainsUser,
            
            UpGroupAlreadyExists,
            
            UpGroupDoesntContainsGroup,
            
            UpGroupDoesntContainsUser,
            
            UpGroupNotExists,
            
            UpInvalidCredentials,
            
            UpInvalidGroupname,
            
            UpInvalidPassword,
            
            UpInvalidUsername,
            
            UpPassword,
            
            UpUserAlreadyExists,
            
            UpUserNotExists,
            
            UpUsername,
            
            UpdateGetRevinfo,
            
            UpdateToLatestNotValidCurrentBranch,
            
            UpgradeMoreOneRep,
            
            UpgradeRunManualUpdate,
            
            UpgradeServerForNewCodeReviewError,
            
            UpgradeServerTo1101610042ForMergeRequestError,
            
            UpgradeServerTo110168321ForNewCodeReviewError,
            
            UpgradeServerTo110168767ForNewCodeReviewError,
            
            UserAlreadyActivated,
            
            UserAlreadyDeactivated,
            
            UserLimitExceeded,
            
            UserPassProviderConfigMissing,
            
            UsersCannotObtained,
            
            UsersExceeded,
            
            BelbenexConnectionDoesntExist,
            
            VcsConnectionCannotBeRetrieved,
            
            VcsConnectionNotFound,
            
            VcsConnectionTokenCannotBeDecrypted,
            
            VcsConnectionTokenNotAvailable,
            
            VcsRepositoryInUnityOrgMustBeUnderProject,
            
            ViewUnknown,
            
            WithoutMergeInfo,
            
            WkAlreadyExists,
            
            WkAlreadyExistsForUser,
            
            WkContainsOtherWk,
            
            WkContainsOtherWkOfUser,
            
            WkDoesntExist,
            
            WktreeCorrupt,
            
            WorkbenchChangedWhileUpdating,
            
            WorkbenchUpdateCannotMerge,
            
            WorkbenchUpdateCannotSolveConflicts,
            
            WorkbenchUpdateFoundConflicts,
            
            WorkingModeDoesNotSupportUserPasswd,
            
            WorkingModeNotInicialized,
            
            WorkingModeNotSupported,
            
            WorkspaceCheckinGateCheckFailed,
            
            WorkspaceNameAlreadyInUse,
            
            WorkspaceNoContentToPublish,
            
            WorkspaceNotProperlyLinked,
            
            WorkspaceRepAlreadyShared,
            
            WorkspaceRepAlreadyLocked,
            
            WorkspaceShareNotFound,
            
            WorkspaceBelbenexConnectionAlreadyExists,
            
            WorkspaceBelbenexConnectionDoesntExist,
            
            WorkspaceBelbenexConnectionMetadataOutOfDate,
            
            WriteBlobError,
            
            WrongParentInCheckin,
            
            XmlFileCorrupt,
            
            /// <summary>
            /// MergeDstChangesNotAllowed is 590. From here on the members no longer follow the
            /// rough alphabetical order of the earlier list, so a new member's place cannot be
            /// inferred from its name. Appending after the last member is the only position that
            /// leaves every existing value unchanged.
            /// </summary>
            MergeDstChangesNotAllowed,
            
            FindAttrNotExist,
            
            FindAttrTypeWrong,
            
            FindAttrTypeWrongValue,
            
            NotValidCmPath,
            
            FindOrderbyNotValid,
            
            FindTypeNotExists,
            
            FindListGuidConditionIsNotAlone,
            
            FindParserError,
            
            FindParserNullError,
            
            ErrorPackageFromNodataRepo,
            
            ParentCommentOutDate,
            
            /// <summary>
            /// NoneOperationName (602) through WorkspaceTreeOperationName (621) are declared one
            /// after another, so these twenty members occupy adjacent values. Any numeric range
            /// test over them would silently include a member inserted between those ends.
            /// Comparing against the named members does not depend on their adjacency.
            /// </summary>
            NoneOperationName,
            
            AddOperationName,
            
            ApplyLocalChangesOperationName,
            
            CheckinOperationName,
            
            CheckoutOperationName,
            
            CopyOperationName,
            
            DeleteOperationName,
            
            IncomingChangesOperationName,
            
            MergeOperationName,
            
            MoveOperationName,
            
            RebaseOperationName,
            
            RevertOperationName,
            
            SetSelectorOperationName,
            
            StatusOperationName,
            
            TestOperationName,
            
            UndeleteOperationName,
            
            UndoOperationName,
            
            UpdateOperationName,
            
            UpgradeOperationName,
            
            /// <summary>
            /// WorkspaceTreeOperationName closes the run of OperationName members at 621, and
            /// BranchWithNoHead after it is 622. Adding another OperationName member here instead
            /// of at the end would push BranchWithNoHead and everything after it up by one.
            /// </summary>
            WorkspaceTreeOperationName,
            
            BranchWithNoHead,
            
            BranchHeadNotFound,
            
            CantResolveRegionForCloudOrganization,
            
            BackupInProgress,
            
            OrganizationReadonlyEnabled,
            
            OrganizationReadonlyEnabledUgoLimitExceeded,
            
            ServerReadonlyEnabled,
            
            OrganizationMigratedError,
            
            InvalidServerCertificateError,
            
            DeleteChangesetNotAllowedOnGitSyncRep,
            
            MoveChangesetNotAllowedOnGitSyncRep,
            
            DeleteBranchAndChangesetsNotSupported,
            
            P4ExecutableDoesNotExist,
            
            CloudProviderTokenRequired,
            
            CloudProviderProviderRequired,
            
            CloudProviderInvalidTokenVersionDetected,
            
            FetchAllDeletedRevisionsError,
            
            FetchBrDeletedRevisionsError,
            
            CantResolveOrganization,
            
            MoveChangesetZeroNotAllowed,
            
            CloudProviderMissingProvider,
            
            UnknownReplicationPackageVersionString,
            
            UnknownReplicationPackageVersionNumber,
            
            /// <summary>
            /// CannotUpdateReviewStatus is 645. The blank line before the next member changes
            /// nothing. Enum values depend only on member order, not on layout, spacing or
            /// comments, so reformatting the list is harmless as long as the order stays the same.
            /// </summary>
            CannotUpdateReviewStatus,

            /// <summary>
            /// BisyncCsetNotFoundWithGuid is the last member and so holds the highest value, 646.
            /// The defined values therefore run from 0 to 646 with no gaps, and Enum.IsDefined is
            /// true for exactly those integers. Enum.GetValues returns values sorted by magnitude,
            /// which here matches declaration order. The trailing comma after this member is legal
            /// C#, so a new member can be appended below it without editing this entry.
            /// </summary>
            BisyncCsetNotFoundWithGuid,
        }
    }
}
