/*
 * Holds the fixed English text for every message, menu label and dialog string the tray shows,
 * keyed by the nested Name enum. Callers get the one shared instance through Get, which builds it
 * lazily under a static lock, and then call GetString with a key and any format arguments. The
 * constructor fills the dictionary once and nothing writes to it afterwards, so lookups run
 * without taking the lock. A key with no entry does not throw: it comes back as an UNLOCALIZED_KEY
 * marker that names the key.
 */
using System.Collections.Generic;

namespace VcsTray.Vfs
{
   /// <summary>
   /// Only Get can create an instance, because the constructor is private. Adding a message means
   /// adding both a Name member and a matching Add call in the constructor.
   /// </summary>
   class Localization
   {
      /// <summary>
      /// Maps each key to its template text. It is assigned only in the constructor and is only
      /// read after that. Templates use composite-format slots such as {0}, which the params
      /// overload of GetString fills in.
      /// </summary>
      readonly Dictionary<Name, string> mTranslations;

      /// <summary>
      /// A static lock object shared by every caller of Get. It guards only the lazy creation of
      /// mInstance, not the lookups.
      /// </summary>
      static readonly object mSyncLock = new object();
      /// <summary>
      /// Stays null until the first call to Get. After that it holds the single instance for the
      /// rest of the process.
      /// </summary>
      static Localization mInstance;

      /// <summary>
      /// Adds one entry per Name member, in the same order the enum declares them. Dictionary.Add
      /// throws on a duplicate key, so adding one key twice makes construction fail. In that case
      /// mInstance stays null and every later Get tries again and fails the same way.
      /// </summary>
      Localization()
      {
         mTranslations = new Dictionary<Name, string>();
         mTranslations.Add(Name.ApplicationName, "PlasticFS");
         mTranslations.Add(Name.ExitMenuItem, "Exit");
         mTranslations.Add(Name.MountedWorkspacesMenuItem, "Mounted workspaces");
         mTranslations.Add(Name.OpenInExplorerMenuIem, "Open in Explorer");
         mTranslations.Add(Name.ShowStatsMenuItem, "Show stats");
         mTranslations.Add(Name.UnmountMenuItem, "Unmount");
         // {0} is the only slot here, so callers of the params overload must pass at least one
         // argument. A template with slots read through the no-argument overload comes back with
         // the braces still in it.
         mTranslations.Add(Name.MissingVfsStatsErrorMessage, "Could not find file {0}. Maybe you are using an old version of PlasticFS, or the 'WkConfigDif' key in your client.conf is outdated.");
         mTranslations.Add(Name.PressCtrlCToCopy, "(You can press CTRL+C now to copy this text)");
         // Needs two arguments in order: {0} is the workspace name and {1} is the directory.
         // Passing only one argument makes string.Format throw a FormatException instead of
         // returning partial text.
         mTranslations.Add(Name.DirectoryExistsAndNotEmpty, "Cannot mount workspace '{0}' because the directory '{1}' already exists and it's not empty!");
         mTranslations.Add(Name.NonEmptyDirectoryRenamedOnMountTitle, "Directory moved from mount path");
         mTranslations.Add(Name.NonEmptyDirectoryRenamedOnMount, "Tried to mount at path '{0}', but it was not empty. Existing directory renamed as '{1}'.");
         mTranslations.Add(Name.UnableToUseAlreadyExistingPathAsMountPoint, "Cannot mount workspace '{0}' because the path '{1}' already exists and can't be used: {2}");
         mTranslations.Add(Name.UnableToUseRootDirOfAlreadyExistingDrive, "Cannot mount workspace '{0}' because '{1}' is the root directory of a drive letter already in use. Choose a free drive letter and try again.");
         // This template uses four slots, {0} to {3}, so a caller must supply four arguments. Any
         // argument beyond the highest slot is ignored by string.Format.
         mTranslations.Add(Name.WarnSwitchToDifferentRepository, "You have switched your workspace '{0}' to a different repository (from '{1}' to '{2}'). The files/projects opened by external applications (VStudio, Rider, etc) under the path '{3}' will not be reloaded with the new content. If you have any of them opened, please reload it manually.");
         mTranslations.Add(Name.ItemLockedTitle, "The file is locked");
         mTranslations.Add(Name.ItemLockedBy, "Locked by");
         mTranslations.Add(Name.CopyPathButton, "Copy path");
         mTranslations.Add(Name.LetMeEditButton, "Let me edit anyway");
         mTranslations.Add(Name.OutOfDiskSpaceTitle, "Out of disk space");
         mTranslations.Add(Name.OutOfDiskSpaceText, "Cannot write to file '{0}' because the filesystem cache ran out of disk space. Free some space and try again.");
         mTranslations.Add(Name.GenericErrorTitle, "There was an unexpected error!");
         mTranslations.Add(Name.CouldNotStartWorkspaceErrorTitle, "Could not start workspace '{0}'");
         mTranslations.Add(Name.RunDynamicWorkspacesThreadLoopCrashedErrorTitle, "'RunDynamicWorkspaces' thread loop crashed");
         mTranslations.Add(Name.CopyMessageButton, "Copy message");
         mTranslations.Add(Name.InstallWinFspAskForConfirmation, "WinFSP is not currently installed on your system. PlasticFS will try to install it automatically. Continue?");
         mTranslations.Add(Name.InstallWinFspDeclined, "PlasticFS cannot work without a valid setup of WinFSP, and thus will now exit.");
         mTranslations.Add(Name.InstallWinFspTimedOut, "Waited the maximum amount of time for WinFSP to be installed without success.");
         mTranslations.Add(Name.InstallWinFspSuccess, "WinFSP was successfully installed on your system!");
         mTranslations.Add(Name.InstallWinFspError, "WinFSP is not installed on your system and it couldn't be installed automatically: '{0}'");
         mTranslations.Add(Name.UninstallWinFspError, "WinFSP couldn't be uninstalled automatically. You can try to uninstall it in the Windows Control Panel.");
         mTranslations.Add(Name.WinFspVersionIsTooOld, "An old version of WinFSP is installed on your system, an update is required. This is likely because you updated PlasticFS. You need to uninstall WinFSP, restart the computer and launch PlasticFS again.");
         mTranslations.Add(Name.UpgradeWinFspAskForConfirmation, "An old version of WinFSP is installed on your system. PlasticFS will try to upgrade it automatically. Continue?");
         // The title takes one argument and the message takes four. Both put the operation word
         // into {0}, so the same verb argument is reused across the pair, for example "Can't move
         // item" with "Could not move item 'a.txt' because it's ...".
         mTranslations.Add(Name.CantOperateWithItemUnderXlinkNotificationTitle, "Can't {0} item");
         mTranslations.Add(Name.CantOperateWithItemUnderXlinkNotificationMessage, "Could not {0} item '{1}' because it's {2} '{3}'.");
         mTranslations.Add(Name.CantCheckoutItemNotificationTitle, "Can't checkout item");
         mTranslations.Add(Name.CantCheckoutItemNoWorkingBranchNotificationMessage, "Could not checkout item '{0}' because there is no working branch (most likely your workspace is pointing to a label).");
         mTranslations.Add(Name.CantCheckoutItemWorkspaceBusyNotificationMessage, "Could not checkout item '{0}' because the workspace is busy. Try again in a few seconds.");
         mTranslations.Add(Name.CantCheckoutItemUnexpectedErrorNotificationMessage, "Could not checkout item '{0}' because of an unexpected error: {1}");
         mTranslations.Add(Name.CantOpenLocalContentNotificationTitle, "Can't open locally stored file");
         mTranslations.Add(Name.CantOpenLocalContentNotificationMessage, "There was an error opening file '{0}' from the local cache: {1}");
         mTranslations.Add(Name.CantMoveItemNotificationTitle, "Can't move item");
         mTranslations.Add(Name.CantMoveItemDifferentMountPointsNotificationMessage, "Could not move item '{0}' to a different mount point. Plastic SCM does not allow moving items across Xlinks.");
         mTranslations.Add(Name.CantMoveItemNoWorkingBranchNotificationMessage, "Could not move item '{0}' because there is no working branch (most likely your workspace is pointing to a label).");
         mTranslations.Add(Name.CantMoveItemPrivateParentsCantBeAddedNotificationMessage, "Could not move item '{0}' because the destination directory is private and it could not be added automatically.");
         mTranslations.Add(Name.CantMoveItemIsXlinkNotificationMessage, "Could not move item '{0}' because it is an Xlink.");
         mTranslations.Add(Name.CantMoveItemIsVirtualFileNotificationMessage, "Moving special files directly handled by PlasticFS is not allowed (file '{0}').");
         mTranslations.Add(Name.CantDeleteItemNotificationTitle, "Can't delete item");
         mTranslations.Add(Name.CantDeleteItemNoWorkingBranchNotificationMessage, "Could not delete item '{0}' because there is no working branch (most likely your workspace is pointing to a label).");
         mTranslations.Add(Name.CantDeleteItemUnexpectedErrorNotificationMessage, "Could not delete item '{0}' because of an unexpected error: {1}");
         mTranslations.Add(Name.CantHandleSpecialEditForItemNotificationTitle, "Can't handle IDE edit on file");
         mTranslations.Add(Name.CantHandleSpecialEditForItemNoWorkingBranchNotificationMessage, "Some IDEs such as Visual Studio edit files in a specific manner, involving moves and renames instead of overwriting the content. PlasticFS could not handle these operations for item '{0}' because there is no working branch (most likely your workspace is pointing to a label).");
         mTranslations.Add(Name.CantUnlockItemNotificationTitle, "Can't unlock item(s)");
         mTranslations.Add(Name.CantUnlockItemNotificationMessage, "Could not release lock for item '{0}': {1}");
         mTranslations.Add(Name.CantUnlockItemsUnderPathNotificationMessage, "Could not release locks under path '{0}': {1}");
         mTranslations.Add(Name.CantOpenFileNotificationTitle, "Can't open file");
         mTranslations.Add(Name.WorkspaceLockedByAnOngoingOperationTitle, "Workspace locked by an ongoing operation");
         // {1} appears twice, so one argument fills both places, while {0} holds the workspace.
         // For example, with args ("ws1", "update") the result reads "An existing update operation
         // has locked the workspace 'ws1'. Please wait for the update operation to finish."
         mTranslations.Add(Name.WorkspaceLockedByAnOngoingOperationMessage, "An existing {1} operation has locked the workspace '{0}'. Please wait for the {1} operation to finish.");
         mTranslations.Add(Name.CantChangeSelectorNotificationTitle, "Can't change workspace selector");
         mTranslations.Add(Name.CantChangeSelectorGenericErrorMessage, "There was an error processing workspace selector change: {0}");
         mTranslations.Add(Name.CantChangeSelectorPendingChangesErrorMessage, "There are pending changes in the workspace. If you want to change your workspace configuration, you must first checkin, undo, or shelve your pending changes.");
         // These LockingOperationType entries are short lowercase fragments with no placeholders.
         // The no-argument GetString returns them exactly as written.
         mTranslations.Add(Name.LockingOperationTypeNone, "unspecified");
         mTranslations.Add(Name.LockingOperationTypeAdd, "add");
         mTranslations.Add(Name.LockingOperationTypeApplyLocalChanges, "apply local changes");
         mTranslations.Add(Name.LockingOperationTypeCheckin, "checkin");
         mTranslations.Add(Name.LockingOperationTypeCheckout, "checkout");
         mTranslations.Add(Name.LockingOperationTypeCopy, "copy");
         mTranslations.Add(Name.LockingOperationTypeDelete, "delete");
         mTranslations.Add(Name.LockingOperationTypeIncomingChanges, "incoming changes");
         mTranslations.Add(Name.LockingOperationTypeMerge, "merge");
         mTranslations.Add(Name.LockingOperationTypeMove, "move");
         mTranslations.Add(Name.LockingOperationTypeRebase, "rebase");
         mTranslations.Add(Name.LockingOperationTypeRevert, "revert");
         mTranslations.Add(Name.LockingOperationTypeSetSelector, "set selector");
         mTranslations.Add(Name.LockingOperationTypeStatus, "status");
         mTranslations.Add(Name.LockingOperationTypeTest, "test");
         mTranslations.Add(Name.LockingOperationTypeUndelete, "undelete");
         mTranslations.Add(Name.LockingOperationTypeUndo, "undo");
         mTranslations.Add(Name.LockingOperationTypeUpdate, "update");
         mTranslations.Add(Name.LockingOperationTypeWorkspaceTree, "workspace tree");
         mTranslations.Add(Name.CacheCleanupTooBigNotificationTitle, "Cache grew too big!");
         // {0} is the cache limit and {1} is the amount to evict. Both are inserted as given, so
         // any size formatting such as units must already be in the argument strings or objects.
         mTranslations.Add(Name.CacheCleanupTooBigNotificationMessage, "The cache exceeded its limit of {0}. PlasticFS is going to evict {1} of the oldest content from the cache. If you see this notification too often, consider increasing the cache size.");
         mTranslations.Add(Name.CacheCleanupLowDiskSpaceNotificationTitle, "Too low disk space!");
         mTranslations.Add(Name.CacheCleanupLowDiskSpaceNotificationMessage, "There are only {0} free in your drive. PlasticFS is going to evict {1} of the oldest content from the cache. You might start experiencing performance drops because of this. Consider freeing up drive space, or moving the cache to a different drive.");
         mTranslations.Add(Name.UnresolvedXlinkNotificationTitle, "Can't resolve Xlink");
         // The embedded \n puts the changeset details on a second line. The result is "Name: x"
         // followed by "Changeset: a@b@c" built from arguments {1}, {2} and {3}.
         mTranslations.Add(Name.UnresolvedXlinkNotificationMessage, "Name: {0}\nChangeset: {1}@{2}@{3}");
         mTranslations.Add(Name.AddExclusionPathSuccessTitle, "Path exclusion rule added to Windows Defender");
         mTranslations.Add(Name.AddExclusionPathSuccessMessage, "The following path exclusion rule was added to Windows Defender: '{0}'");
         mTranslations.Add(Name.AddExclusionPathFailedTitle, "Unable to add rule to Windows Defender");
         // {1} follows the closing quote with no space or separator. Whatever the caller passes
         // there, such as extra error text, is appended directly after the path.
         mTranslations.Add(Name.AddExclusionPathFailedMessage, "Could not add the following path exclusion rule to Windows Defender: '{0}'{1}");
         mTranslations.Add(Name.RemoveExclusionPathSuccessTitle, "Path exclusion rule removed from Windows Defender");
         mTranslations.Add(Name.RemoveExclusionPathSuccessMessage, "The following path exclusion rule was removed from Windows Defender: '{0}'");
         mTranslations.Add(Name.RemoveExclusionPathFailedTitle, "Unable to remove rule from Windows Defender");
         mTranslations.Add(Name.RemoveExclusionPathFailedMessage, "Could not remove the following path exclusion rule from Windows Defender: '{0}'{1}");
         mTranslations.Add(Name.MoveExclusionPathSuccessTitle, "Path exclusion rule updated in Windows Defender");
         mTranslations.Add(Name.MoveExclusionPathSuccessMessage, "The following path exclusion rule was moved in Windows Defender: '{0}' -> '{1}'");
         mTranslations.Add(Name.MoveExclusionPathFailedTitle, "Unable to update rule in Windows Defender");
         mTranslations.Add(Name.MoveExclusionPathFailedMessage, "Could not move the following path exclusion rule in Windows Defender: '{0}' -> '{1}'{2}");
         mTranslations.Add(Name.AddExclusionPathAskForConfirmation, "PlasticFS would like to add the following path exclusion rule to Windows Defender for the sake of better performance. Do you agree with adding this exclusion path rule? : '{0}'");
         mTranslations.Add(Name.RemoveExclusionPathAskForConfirmation, "PlasticFS would like to remove the following path exclusion rule from Windows Defender in case it was previously added, since this path is not under PlasticFS anymore . Do you agree with the removal of this exclusion path rule? : '{0}'");
         mTranslations.Add(Name.UpdateExclusionPathAskForConfirmation, "PlasticFS would like to update the following path exclusion rule from Windows Defender in case it was previously added, since the workspace was moved. Do you agree with the following rule update? : '{0}' -> '{1}'");
         mTranslations.Add(Name.WarnAnotherAntivirusEnabledTitle, "Detected third-party antivirus");
         mTranslations.Add(Name.WarnAnotherAntivirusEnabledMessage, "PlasticFS detected an antivirus different than Windows Defender. You might want to add exclusion rules for your workspaces, the PlasticFS executable '{0}' and your local cache path '{1}' as well.");
         mTranslations.Add(Name.WinFspMountPointManagerIsDisabled, "WinFSP capability to use the Mount Point Manager is disabled. This won't prevent PlasticFS from working, but some applications relying on the Mount Point Manager might fail to run properly inside the dynamic workspace tree.");
         // The slots are used out of order: {2} appears twice, before each quoted path. One
         // separator argument passed third therefore prefixes both '{0}' and '{1}'.
         mTranslations.Add(Name.AddExclusionPathAskForConfirmationFirstRun, "PlasticFS would like to add the following exclusion rules to Windows Defender for the sake of better performance. Do you agree with adding these exclusion rules? : {2}'{0}'{2}'{1}'");
         mTranslations.Add(Name.AddExclusionPathFirstRunFailedTitle, "Unable to add rules to Windows Defender");
         mTranslations.Add(Name.AddExclusionPathFirstRunFailedMessage, "Could not add the following exclusion rules to Windows Defender: '{0}', '{1}'{2}");
         mTranslations.Add(Name.AddExclusionPathFirstRunSuccessTitle, "Exclusion rules added to Windows Defender");
         mTranslations.Add(Name.AddExclusionPathFirstRunSuccessMessage, "The following exclusion rules were added to Windows Defender: '{0}', '{1}'");
      }

      /// <summary>
      /// Creates the instance on the first call and returns the same object on every call after
      /// that. The lock is taken on every call, not just the first, so two threads racing on the
      /// first call still see one constructor run.
      /// </summary>
      internal static Localization Get()
      {
         // Without this lock, two first callers could both see null and each build their own
         // dictionary. They would then hold different instances.
         lock (mSyncLock)
         {
            // The null check and the assignment sit inside the same lock. This is what keeps
            // creation to one time.
            if (mInstance == null)
               mInstance = new Localization();

            return mInstance;
         }
      }

      /// <summary>
      /// Looks up the template and returns it unchanged, with no formatting applied. Because
      /// string.Format is not called, literal braces and unfilled slots such as {0} stay in the
      /// returned text. This overload suits entries with no slots, like menu labels.
      /// </summary>
      internal string GetString(Name key)
      {
         string value;
         if (mTranslations.TryGetValue(key, out value))
            return value;

         // A missing key produces a visible marker rather than an exception. The enum formats as
         // its member name, for example "UNLOCALIZED_KEY: ExitMenuItem"; an undefined numeric
         // value cast to Name formats as its number, for example "UNLOCALIZED_KEY: 999".
         return string.Format("UNLOCALIZED_KEY: {0}", key);
      }

      /// <summary>
      /// Formats the template with the given arguments. Callers must pass at least as many
      /// arguments as the highest slot index plus one; with fewer, string.Format throws a
      /// FormatException. For example, OutOfDiskSpaceText with args ("C:\\a.txt") returns the
      /// sentence with that path inside the quotes.
      /// </summary>
      internal string GetString(Name key, params object[] args)
      {
         string value;
         // Formatting happens only on a hit. The argument count is not checked beforehand, so any
         // error comes from string.Format itself.
         if (mTranslations.TryGetValue(key, out value))
            return string.Format(value, args);

         // On a missing key, args are ignored entirely and the same marker as the no-argument
         // overload is returned. No formatting errors can come from a missing key.
         return string.Format("UNLOCALIZED_KEY: {0}", key);
      }

      /// <summary>
      /// The keys for every string. Members take implicit sequential values starting at zero.
      /// Lookups go through the dictionary, so the order here does not affect which text a key
      /// returns.
      /// </summary>
      public enum Name
      {
         ApplicationName,
         ExitMenuItem,
         MountedWorkspacesMenuItem,
         /// <summary>
         /// The name is used exactly as spelled in the constructor's Add call. Renaming it means
         /// changing both places.
         /// </summary>
         OpenInExplorerMenuIem,
         ShowStatsMenuItem,
         UnmountMenuItem,
         MissingVfsStatsErrorMessage,
         PressCtrlCToCopy,
         DirectoryExistsAndNotEmpty,
         NonEmptyDirectoryRenamedOnMountTitle,
         NonEmptyDirectoryRenamedOnMount,
         UnableToUseAlreadyExistingPathAsMountPoint,
         UnableToUseRootDirOfAlreadyExistingDrive,
         WarnSwitchToDifferentRepository,
         ItemLockedTitle,
         ItemLockedBy,
         CopyPathButton,
         LetMeEditButton,
         OutOfDiskSpaceTitle,
         OutOfDiskSpaceText,
         GenericErrorTitle,
         CouldNotStartWorkspaceErrorTitle,
         RunDynamicWorkspacesThreadLoopCrashedErrorTitle,
         CopyMessageButton,
         InstallWinFspAskForConfirmation,
         InstallWinFspDeclined,
         InstallWinFspTimedOut,
         InstallWinFspSuccess,
         InstallWinFspError,
         UninstallWinFspError,
         WinFspVersionIsTooOld,
         UpgradeWinFspAskForConfirmation,
         CantOperateWithItemUnderXlinkNotificationTitle,
         CantOperateWithItemUnderXlinkNotificationMessage,
         CantCheckoutItemNotificationTitle,
         CantCheckoutItemNoWorkingBranchNotificationMessage,
         CantCheckoutItemWorkspaceBusyNotificationMessage,
         CantCheckoutItemUnexpectedErrorNotificationMessage,
         CantOpenLocalContentNotificationTitle,
         CantOpenLocalContentNotificationMessage,
         CantMoveItemNotificationTitle,
         CantMoveItemDifferentMountPointsNotificationMessage,
         CantMoveItemNoWorkingBranchNotificationMessage,
         CantMoveItemPrivateParentsCantBeAddedNotificationMessage,
         CantMoveItemIsXlinkNotificationMessage,
         CantMoveItemIsVirtualFileNotificationMessage,
         CantDeleteItemNotificationTitle,
         CantDeleteItemNoWorkingBranchNotificationMessage,
         CantDeleteItemUnexpectedErrorNotificationMessage,
         CantHandleSpecialEditForItemNotificationTitle,
         CantHandleSpecialEditForItemNoWorkingBranchNotificationMessage,
         CantUnlockItemNotificationTitle,
         CantUnlockItemNotificationMessage,
         CantUnlockItemsUnderPathNotificationMessage,
         CantOpenFileNotificationTitle,
         WorkspaceLockedByAnOngoingOperationTitle,
         WorkspaceLockedByAnOngoingOperationMessage,
         CantChangeSelectorNotificationTitle,
         CantChangeSelectorGenericErrorMessage,
         CantChangeSelectorPendingChangesErrorMessage,
         /// <summary>
         /// Maps to the text "unspecified". Like the other LockingOperationType members, it returns
         /// a bare word rather than a sentence.
         /// </summary>
         LockingOperationTypeNone,
         LockingOperationTypeAdd,
         LockingOperationTypeApplyLocalChanges,
         LockingOperationTypeCheckin,
         LockingOperationTypeCheckout,
         LockingOperationTypeCopy,
         LockingOperationTypeDelete,
         LockingOperationTypeIncomingChanges,
         LockingOperationTypeMerge,
         LockingOperationTypeMove,
         LockingOperationTypeRebase,
         LockingOperationTypeRevert,
         LockingOperationTypeSetSelector,
         LockingOperationTypeStatus,
         LockingOperationTypeTest,
         LockingOperationTypeUndelete,
         LockingOperationTypeUndo,
         LockingOperationTypeUpdate,
         LockingOperationTypeWorkspaceTree,
         CacheCleanupTooBigNotificationTitle,
         CacheCleanupTooBigNotificationMessage,
         CacheCleanupLowDiskSpaceNotificationTitle,
         CacheCleanupLowDiskSpaceNotificationMessage,
         UnresolvedXlinkNotificationTitle,
         UnresolvedXlinkNotificationMessage,
         AddExclusionPathSuccessTitle,
         AddExclusionPathSuccessMessage,
         AddExclusionPathFailedTitle,
         AddExclusionPathFailedMessage,
         RemoveExclusionPathSuccessTitle,
         RemoveExclusionPathSuccessMessage,
         RemoveExclusionPathFailedTitle,
         RemoveExclusionPathFailedMessage,
         MoveExclusionPathSuccessTitle,
         MoveExclusionPathSuccessMessage,
         MoveExclusionPathFailedTitle,
         MoveExclusionPathFailedMessage,
         AddExclusionPathAskForConfirmation,
         RemoveExclusionPathAskForConfirmation,
         UpdateExclusionPathAskForConfirmation,
         WarnAnotherAntivirusEnabledTitle,
         WarnAnotherAntivirusEnabledMessage,
         WinFspMountPointManagerIsDisabled,
         AddExclusionPathAskForConfirmationFirstRun,
         AddExclusionPathFirstRunFailedTitle,
         AddExclusionPathFirstRunFailedMessage,
         AddExclusionPathFirstRunSuccessTitle,
         /// <summary>
         /// The last member. A member added after it without a matching Add in the constructor
         /// comes back from GetString as the UNLOCALIZED_KEY marker.
         /// </summary>
         AddExclusionPathFirstRunSuccessMessage,
      }
   }
}
