/*
 * Builds the English message table for CommonTypesLocalization. One private static method
 * allocates a fresh Dictionary keyed by the nested Name type, fills it with one literal text per
 * key through a long run of Add calls, and returns it. Each text is a full sentence, a short label
 * or a template with indexed placeholders such as {0} and {1}, which are filled with values
 * supplied elsewhere. Calls share no state, so every call builds a new, independent dictionary.
 * The order of the Add calls affects neither lookup nor content, but a repeated key makes the
 * whole method throw before anything is returned.
 */
namespace Codice.CM.Common
{
public partial class CommonTypesLocalization
{
  /// <summary>
  /// Private and static, so only code inside CommonTypesLocalization can reach it, including the
  /// other partial parts of the class. It takes no input and reads no fields, so its result depends
  /// only on the literals below. Every call allocates and fills the full table again, so calling it
  /// once per lookup rebuilds every entry each time.
  /// </summary>
  private static System.Collections.Generic.Dictionary<CommonTypesLocalization.Name,string> GetEnglishTranslations ()
  {
    // Created with the default capacity and the default equality comparer for the key type. The
    // table grows as the Add calls run, and lookups go by the key's hash, not by position. Two
    // keys are the same entry only if the default comparer calls them equal.
    System.Collections.Generic.Dictionary<CommonTypesLocalization.Name,string> dictionary = new System.Collections.Generic.Dictionary<CommonTypesLocalization.Name,string>();
    // Dictionary.Add throws ArgumentException when the key is already present. One repeated key
    // anywhere in this method makes the whole call fail and return no table at all, not just lose
    // that entry, so each Name member must be added exactly once. In a regular C# literal, \'
    // yields a plain apostrophe, so the stored text reads "doesn't". With the composite-format
    // convention, {0} is the first argument: string.Format(text, "srv") gives "The server srv
    // doesn't support administering…".
    dictionary.Add(CommonTypesLocalization.Name.AccessTokensAdminAllowlistNotSupportedByServer, "The server {0} doesn\'t support administering the allowlist from the client. Please upgrade the server or configure the allowlist through server.conf.");
    // This entry follows the same pattern as the one above with a single {0} slot, so the two can
    // be formatted with the same one-argument call shape. The file name 'server.conf' in the
    // previous entry is plain text, not a placeholder.
    dictionary.Add(CommonTypesLocalization.Name.AccessTokensAdminListallNotSupportedByServer, "The server {0} doesn\'t support listing access tokens for all users from the client. Please upgrade the server.");
    // This text has no placeholder. The quoted 'all' is literal text, so any value passed when
    // formatting it is ignored. string.Format does not complain about unused extra arguments; it
    // only fails when a slot index has no matching argument.
    dictionary.Add(CommonTypesLocalization.Name.AccessTokensAllowedForAllUsers, "Access tokens are available for all users. To add specific users and groups to the allowlist, please first remove from it the special user \'all\'.");
    // Two slots, each wrapped in literal single quotes from the \' escapes. The argument order
    // maps to the index numbers: formatting with ("90d", "30d") yields "The requested lifespan of
    // '90d' exceeds the maximum allowed of '30d'." If only one argument is supplied, string.Format
    // throws FormatException because {1} has nothing to bind to.
    dictionary.Add(CommonTypesLocalization.Name.AccessTokenLifetimeExceedsMaximum, "The requested lifespan of \'{0}\' exceeds the maximum allowed of \'{1}\'.");
    dictionary.Add(CommonTypesLocalization.Name.AccessTokensNotEnabled, "Access tokens are not enabled on this server. If you believe this to be an error, please contact your server administrator.");
    dictionary.Add(CommonTypesLocalization.Name.AccessTokensSeidNotPresentInAllowlist, "The user or group is not present in the allowlist. If you believe the user or group is incorrectly gaining access to the feature, this may be due to group membership. Please review the users and groups included in the allowlist carefully.");
    // The stored text talks about out-of-date objects and says nothing about the key's subject. A
    // key is only the lookup handle, and the value is what gets shown, so either can be edited
    // without affecting the other as long as every caller keeps using the same key.
    dictionary.Add(CommonTypesLocalization.Name.AclNotFound, "You are working with out-of-date objects. Maybe your client or workspace is out of date, please update it.");
    dictionary.Add(CommonTypesLocalization.Name.ActivateUserNotInLicenseList, "The user {0} cannot be activated. To activate a user for the first time, execute Plastic SCM with this user credentials. In oder to activate a user with this command, it must have been previously deactivated.");
    // The conflict labels here and further down (change/delete, cycle move, divergent move, evil
    // twin, loaded twice) are short titles with no placeholder and no closing period, unlike the
    // full-sentence error texts. They are spread through the table by key name rather than
    // grouped.
    dictionary.Add(CommonTypesLocalization.Name.AddMoveConflict, "Add move conflict");
    dictionary.Add(CommonTypesLocalization.Name.AdminCmdReadonlyInvalidAction, "The action \'{0}\' is not valid for the readonly admin command.");
    dictionary.Add(CommonTypesLocalization.Name.AdminCommandNotValid, "The admin command \'{0}\' is not valid.");
    // Single {0} slot for the element. Messages in this area use the same "{0}" position for an
    // item or path, so one argument is enough for each.
    dictionary.Add(CommonTypesLocalization.Name.AlreadyCoInWkOrPrivate, "The element {0} is either a private file or it is already checked out in the current workspace.");
    dictionary.Add(CommonTypesLocalization.Name.AttAlreadyExists, "The attribute {0} already exists.");
    dictionary.Add(CommonTypesLocalization.Name.AttNotFound, "The specified attribute {0} can\'t be found.");
    dictionary.Add(CommonTypesLocalization.Name.AttrNotFound, "The specified attribute realization can\'t be found.");
    // A label with no slot and no final punctuation. Along with the "Choose…" and "Configuring…"
    // entries further down, it reads as a prompt or heading rather than an error sentence.
    dictionary.Add(CommonTypesLocalization.Name.AvailableLdapTypes, "Available type of LDAP servers");
    // {0} sits inside single quotes, so the argument is shown quoted, for example 'acme' for
    // ("acme").
    dictionary.Add(CommonTypesLocalization.Name.AzureMaxDbSize, "The organization \'{0}\' has reached its size quota. Please contact with support.");
    dictionary.Add(CommonTypesLocalization.Name.BackOpNoGuiControl, "Background operation tried to update the GUI, but no GUI control has been defined.");
    dictionary.Add(CommonTypesLocalization.Name.BadDomainSyntax, "The specified domain is not valid: {0}.");
    dictionary.Add(CommonTypesLocalization.Name.BadFormatSeidData, "Bad format in SEID data: {0}.");
    dictionary.Add(CommonTypesLocalization.Name.BisyncWrongBranchName, "Wrong branch name");
    dictionary.Add(CommonTypesLocalization.Name.BitmapTooBig, "Could not export current diagram. It may be too big, try filtering to reduce the size.");
    // The two parent-branch entries and the shelve entry on the next lines sit among branch keys
    // out of alphabetical order. Since the dictionary is hashed, where an Add call appears has no
    // effect on lookup, so new entries can go anywhere in the method.
    dictionary.Add(CommonTypesLocalization.Name.BrNotFound, "The specified branch {0} can\'t be found.");
    // One {0} slot for the parent branch. The parenthesised hint is literal text.
    dictionary.Add(CommonTypesLocalization.Name.ParentBranchNotFound, "The parent branch {0} does not exist anymore. Please try to create the branch again from a valid parent branch (refresh your GUI if needed).");
    dictionary.Add(CommonTypesLocalization.Name.ParentBranchWithoutHead, "The parent branch {0} is not valid because it does not have a Head. Please create the branch using a different parent branch.");
    // Plain sentence with no slot. Any formatting call with arguments still returns it unchanged.
    dictionary.Add(CommonTypesLocalization.Name.ShelveIsNotAValidBranchBase, "A branch cannot be created from a shelve.");
    dictionary.Add(CommonTypesLocalization.Name.BranchAlreadyExists, "The branch {0} already exists.");
    // Three branch-promotion texts in a row, none with a placeholder, so all three can be returned
    // as they are without formatting.
    dictionary.Add(CommonTypesLocalization.Name.BranchPromoteConflict, "Can\'t promote the branch because the parent has new changesets since the branch base. A merge is required.");
    dictionary.Add(CommonTypesLocalization.Name.BranchPromoteHasChildren, "Can\'t promote the branch because it has child branches.");
    dictionary.Add(CommonTypesLocalization.Name.BranchPromoteNoParent, "Can\'t promote the branch because it has no parent branch.");
    dictionary.Add(CommonTypesLocalization.Name.CannotArchiveNotUploadedRevision, "The archive operation cannot continue since the requested data was not committed to the blob storage yet. Please wait some seconds and try again.");
    // Three slots that follow the literal prefixes "item:", "cs:" and "br:". The arguments replace
    // only what comes after each prefix: formatting with (12, 340, "main") gives "…the path of the
    // item:12 cannot be calculated in the changeset cs:340 (br:main)…". The prefixes are part of
    // the stored text, so callers must pass bare values and not "cs:340".
    dictionary.Add(CommonTypesLocalization.Name.CannotCheckSecurityPathInIncompleteCset, "The security cannot be checked because the path of the item:{0} cannot be calculated in the changeset cs:{1} (br:{2}): the changeset isn\'t replicated. Please, replicate the missing changeset and try again.");
    // One slot at the very end with no closing punctuation, so the text ends exactly where the
    // argument ends.
    dictionary.Add(CommonTypesLocalization.Name.CannotConnectRepserver, "Unable to connect to the server {0}");
    dictionary.Add(CommonTypesLocalization.Name.CannotCreateIostatsFolder, "Error: unable to create folder for disk test. {0}");
    // The Windows-specific entry below begins with the same sentence, then adds paths and hints.
    // The two keys are separate entries with separate texts.
    dictionary.Add(CommonTypesLocalization.Name.CannotCreateSymlink, "Cannot create symlink.");
    // Each \r\n in a regular C# literal is a carriage return plus line feed, so this value spans
    // six lines: the opening sentence, "Symlink path: {0}", "Target path: {1}", the hint, option A
    // and option B. The angle-bracketed configuration element is ordinary text here. Only curly
    // braces have meaning to composite formatting.
    dictionary.Add(CommonTypesLocalization.Name.CannotCreateWindowsSymlink, "Cannot create symlink.\r\nSymlink path: {0}\r\nTarget path: {1}\r\nHint: please enable \'Developer Mode\' on Windows.\r\nA) Enter \'For developers\' into the Cortana search box in the taskbar, and switch \'Developer Mode\' on.\r\nB) Otherwise, you can disable symlink creation altogether by adding the following to your client.conf file: <EnableSymlinkSupportOnWindows>no</EnableSymlinkSupportOnWindows>.");
    dictionary.Add(CommonTypesLocalization.Name.CannotCreateXlink, "Can\'t create the xlink because the entry already exists: {0}");
    // {0} names the data item. The rest of the sentence is fixed, so the result always ends by
    // saying encryption info is required.
    dictionary.Add(CommonTypesLocalization.Name.CannotDecryptData, "The data {0} is encrypted. The encryption info is needed in order to read it.");
    // Two slots. {0} follows the literal "cs:", and {1} is the list of locked items at the end of
    // the sentence, so a multi-item list is shown as whatever single string the caller passes.
    dictionary.Add(CommonTypesLocalization.Name.CannotDeleteChangesetItemsLocked, "The changeset cs:{0} cannot be deleted until the following locked items are released: {1}");
    // {1} appears twice, and composite formatting reuses the same argument for both. Only two
    // arguments are needed: (120, 7) yields "The changeset cs:120 cannot be deleted because sh:7
    // depends on it. You must delete sh:7 first."
    dictionary.Add(CommonTypesLocalization.Name.CannotDeleteChangesetShelvesetDependsOnIt, "The changeset cs:{0} cannot be deleted because sh:{1} depends on it. You must delete sh:{1} first.");
    // Same shape as the shelve entry above with "cs:" in place of "sh:". {1} again appears twice
    // and takes a single argument.
    dictionary.Add(CommonTypesLocalization.Name.CannotDeleteChangesetChangesetDependsOnIt, "The changeset cs:{0} cannot be deleted because cs:{1} depends on it. You must delete cs:{1} first.");
    dictionary.Add(CommonTypesLocalization.Name.CannotDeleteChangesetEmptyBranchDependsOnIt, "The changeset cs:{0} cannot be deleted because the empty branch {1} depends on it.");
    // {1} is wrapped in single quotes and {0} follows "cs:". Formatting with (55, "v1") gives
    // "…cs:55 cannot be deleted because label 'v1' points to it…".
    dictionary.Add(CommonTypesLocalization.Name.CannotDeleteChangesetLabelPointsToIt, "The changeset cs:{0} cannot be deleted because label \'{1}\' points to it. You must delete the label first.");
    // {1} sits inside parentheses after "cs:", so (9, 10) yields "…You must delete the merge
    // destination (cs:10) first."
    dictionary.Add(CommonTypesLocalization.Name.CannotDeleteChangesetIsMergeSource, "The changeset cs:{0} cannot be deleted because it is the source of a mergelink. You must delete the merge destination (cs:{1}) first.");
    dictionary.Add(CommonTypesLocalization.Name.CannotDeleteChangesetIsIntervalMergeSource, "The changeset cs:{0} cannot be deleted because it is part of an interval merge source.");
    // "cs:0" here is fixed text, not a format item, so this entry needs no argument and always
    // names changeset zero.
    dictionary.Add(CommonTypesLocalization.Name.CannotDeleteChangesetIsChangesetZero, "The changeset cs:0 cannot be deleted. It is a fixed point in your repository\'s history.");
    // {1} is used twice and {0} once. Two arguments fill all three spots: (4, 8) gives "…between
    // changeset 4 and changeset 8. The destination changeset 8 has not been replicated…".
    dictionary.Add(CommonTypesLocalization.Name.CannotDiffDstCsetNotComplete, "Cannot show differences between changeset {0} and changeset {1}. The destination changeset {1} has not been replicated to this repository. Make sure that you replicated the branch containing this changeset.");
    // The mirror of the previous entry: here {0} is repeated because the missing changeset is the
    // source. The same (4, 8) arguments produce "…The source changeset 4 has not been
    // replicated…".
    dictionary.Add(CommonTypesLocalization.Name.CannotDiffSourceCsetNotComplete, "Cannot show differences between changeset {0} and changeset {1}. The source changeset {0} has not been replicated to this repository. Make sure that you replicated the branch containing this changeset.");
    dictionary.Add(CommonTypesLocalization.Name.CannotEditXlink, "Can\'t edit the xlink because it does not exist at path: {0}");
    // No slot. The parenthesised list of what may not change is fixed text.
    dictionary.Add(CommonTypesLocalization.Name.CannotEditXlinkRepository, "Can\'t edit the xlink target repository (changes in the name, server or relative server are not allowed).");
    dictionary.Add(CommonTypesLocalization.Name.CannotEditXlinkType, "Can\'t edit the xlink type.");
    dictionary.Add(CommonTypesLocalization.Name.CannotEditXlinkWithChanges, "Can\'t edit the xlink because it contains checkouts.");
    // Three slots: {0} and {1} bound a changeset range and {2} lists the locked items. (10, 20,
    // "a.txt") yields "The changesets range cs:10 - cs:20 cannot be moved until the following
    // locked items are released: a.txt".
    dictionary.Add(CommonTypesLocalization.Name.CannotMoveChangesetsItemsLocked, "The changesets range cs:{0} - cs:{1} cannot be moved until the following locked items are released: {2}");
    dictionary.Add(CommonTypesLocalization.Name.CannotReleaseLocks, "Cannot release the following locked items since the current user is not the administrator nor the owner of the locks: {0}");
    dictionary.Add(CommonTypesLocalization.Name.CannotRemoveIostatsFolder, "Error: unable to remove disk test folder. {0}");
    // {0} is the revision and {1} the repository. This entry and the next differ only in the word
    // "archived" versus "purged", so both take the same two arguments in the same order.
    dictionary.Add(CommonTypesLocalization.Name.CannotRetrieveArchivedData, "Cannot retrieve the content of the revision {0} at repository {1} because it was archived, and its content is not available on the server.");
    dictionary.Add(CommonTypesLocalization.Name.CannotRetrievePurgedData, "Cannot retrieve the content of the revision {0} at repository {1} because it was purged, and its content is not available on the server.");
    dictionary.Add(CommonTypesLocalization.Name.CannotSaveDataNotCo, "Data can only be saved for a checked out revision.");
    dictionary.Add(CommonTypesLocalization.Name.CannotUpdateAssigneeWithMultipleReviewers, "The assignee could not be updated because the review has more than one reviewer.");
    dictionary.Add(CommonTypesLocalization.Name.CannotUpdateWorkspaceOutOfDate, "Cannot perform a partial update when the workspace is out of date.");
    // {0} is quoted with single quotes from the \' escapes, and the text has no closing period.
    dictionary.Add(CommonTypesLocalization.Name.CannotUndoAdded, "Added \'{0}\' can\'t be undone because contains non-added changes");
    dictionary.Add(CommonTypesLocalization.Name.CannotUndoCopied, "A copied directory with content can\'t be undone");
    // Three slots in reading order: source, destination, then the removed item. ("/a", "/b", "/b")
    // gives "The move from /a to /b can't be undone because /b has been removed".
    dictionary.Add(CommonTypesLocalization.Name.CannotUndoMoved, "The move from {0} to {1} can\'t be undone because {2} has been removed");
    dictionary.Add(CommonTypesLocalization.Name.CannotUseProjectRepos, "Project repositories are only catalogs of VCS repositories, and cannot store data. Please use a VCS repository to store your data.");
    // This entry and the next share the opening clause. The second adds a shelve alternative and
    // the words "to check-in", so the two keys give different advice for the same underlying
    // condition.
    dictionary.Add(CommonTypesLocalization.Name.ClientVersionTooOldForHashAlgorithm, "This repository uses a hashing algorithm that requires a newer client version. Please upgrade your Unity Version Control client to access this repository.");
    dictionary.Add(CommonTypesLocalization.Name.ClientVersionTooOldForHashAlgorithmShelveChanges, "This repository uses a hashing algorithm that requires a newer client version to check-in. Alternatively, you can shelve your changes. Please upgrade your Unity Version Control client to access this repository.");
    dictionary.Add(CommonTypesLocalization.Name.CantCheckSecurityRevisions, "Can\'t check security for revisions");
    // Single slot followed by a period inside the text. Callers therefore pass a bare item name
    // with no punctuation of its own.
    dictionary.Add(CommonTypesLocalization.Name.CantCheckinSameData, "Can\'t checkin same data for item {0}.");
    dictionary.Add(CommonTypesLocalization.Name.CantCheckout, "Can\'t checkout because there are exclusive checkouts");
    dictionary.Add(CommonTypesLocalization.Name.CantCheckoutExclusive, "Can\'t perform an exclusive checkout because there are existing checkouts");
    dictionary.Add(CommonTypesLocalization.Name.CantConnectServer, "Cannot connect to the server");
    dictionary.Add(CommonTypesLocalization.Name.CantConvertSid, "Can\'t convert given SID to a valid string format ({0}).");
    dictionary.Add(CommonTypesLocalization.Name.CantDeleteDirectoryWithCheckouts, "Directory {0} can\'t be removed because it contains checkouts.");
    dictionary.Add(CommonTypesLocalization.Name.CantDiffBinaryFiles, "The filetype of {0} is not supported to show differences.");
    dictionary.Add(CommonTypesLocalization.Name.CantDiffBinaryFilesGeneric, "The filetype of selected item is not supported to show differences.");
    // Three slots: branch name, its numeric id, then the repository inside parentheses. (main, 3,
    // "repo") yields "Can't find the parent of the branch main with id 3 (repository repo)".
    dictionary.Add(CommonTypesLocalization.Name.CantFindParentBranch, "Can\'t find the parent of the branch {0} with id {1} (repository {2})");
    dictionary.Add(CommonTypesLocalization.Name.CantLabelCheckedoutRevision, "Can\'t label a checked out revision.");
    dictionary.Add(CommonTypesLocalization.Name.CantLabelRevisionWithChangesetlabel, "Can\'t label a revision with a changeset type label. Label {0}.");
    dictionary.Add(CommonTypesLocalization.Name.CantLoadRootItem, "Can\'t load the root item. The workspace selector probably contains errors.");
    dictionary.Add(CommonTypesLocalization.Name.CantLocateChangesetToMoveInDatabase, "Can\'t move changeset {0} because it no longer exists in the database.");
    dictionary.Add(CommonTypesLocalization.Name.CantLocateChangesetToDeleteInDatabase, "Can\'t delete changeset {0} because it no longer exists in the database.");
    dictionary.Add(CommonTypesLocalization.Name.CantLocateMergeSourceChangesetInDatabase, "Can\'t calculate merge because source changeset {0} no longer exists in the database.");
    dictionary.Add(CommonTypesLocalization.Name.CantLocateMergeDestinationChangesetInDatabase, "Can\'t calculate merge because changeset {0} no longer exists in the database.");
    // The embedded \r\n puts "Update your workspace and retry the merge." on its own line. The
    // space before it stays at the end of the first line.
    dictionary.Add(CommonTypesLocalization.Name.CantLocateMergeDestinationChangesetInDatabaseTryUpdateWk, "Can\'t calculate merge because changeset {0} loaded in your workspace no longer exists in the database. \r\nUpdate your workspace and retry the merge.");
    dictionary.Add(CommonTypesLocalization.Name.CantLocateObjectInRep, "Can\'t locate object {0} in repository.");
    dictionary.Add(CommonTypesLocalization.Name.CantLocateParentRevisionForItem, "Server can\'t locate parent revision to checkout the item {0}.");
    dictionary.Add(CommonTypesLocalization.Name.CantLocateRevisionForItem, "Selector can\'t locate a revision for the item {0}.");
    dictionary.Add(CommonTypesLocalization.Name.CantLocateRevisionForItemNotRestore, "Selector can\'t locate a revision for item {0}, it will not be restored.");
    dictionary.Add(CommonTypesLocalization.Name.CantLocateSelectorForItem, "Server could not locate a suitable selector for the item {0}.");
    // {0} is the item and {1} the location it already exists in. The remaining sentences are fixed
    // advice.
    dictionary.Add(CommonTypesLocalization.Name.CantOverwriteControlledItems, "The item {0} already exists in {1}. Can\'t overwrite controlled items. Try to delete it and repeat the operation.");
    dictionary.Add(CommonTypesLocalization.Name.CantReadOrCreateFile, "Can\'t read or write the file: \'{0}\'. Please check if you have write access or if you need admin privileges.");
    dictionary.Add(CommonTypesLocalization.Name.CantRemoveBranchWithChangesets, "Can\'t remove this branch because it has changesets.");
    dictionary.Add(CommonTypesLocalization.Name.CantRemoveBranchWithChildBranches, "Can\'t remove this branch because it has child branches.");
    dictionary.Add(CommonTypesLocalization.Name.CantRemoveCheckedOut, "Can\'t remove {0} because it is checked out.");
    dictionary.Add(CommonTypesLocalization.Name.CantRestoreInDifferentRep, "Can\'t restore an item from a different repository.");
    // Both slots are quoted, and the fixed sentence after them states the hierarchy rule, so only
    // the two repository names vary.
    dictionary.Add(CommonTypesLocalization.Name.CantRestoreRepositoryWithDifferentHierarchy, "Can\'t restore repository \'{0}\' to \'{1}\'. It\'s not allowed to change the repository hierarchy on restore.");
    dictionary.Add(CommonTypesLocalization.Name.CantRetrieveSymlinkTarget, "Can\'t retrieve symlink target for {0}");
    dictionary.Add(CommonTypesLocalization.Name.CantRetrieveWktree, "Can\'t retrieve wkTree for wk \'{0}\' on \'{1}\'");
    dictionary.Add(CommonTypesLocalization.Name.CantRevertRootItem, "The root item can\'t be reverted");
    dictionary.Add(CommonTypesLocalization.Name.CantSetAclItemsRevs, "Can\'t set Acl for revisions or items");
    dictionary.Add(CommonTypesLocalization.Name.CantSetDirType, "Can\'t set the type \'directory\' to a file.");
    dictionary.Add(CommonTypesLocalization.Name.CantSpecifyABranchBaseForMainBranch, "A branch base can\'t be set for the main repository branch.");
    // {0} is the branch being used as base and {1} the branch it would be base for. Swapping the
    // arguments would reverse the meaning of the sentence, because the slots are bound by index,
    // not by role.
    dictionary.Add(CommonTypesLocalization.Name.CantSpecifyBranchAsBaseForBranch, "Branch {0} can\'t be set as base for branch {1} because a cycle relationship would be created. Check smart branch hierarchy first.");
    dictionary.Add(CommonTypesLocalization.Name.CantSpecifyBranchBaseOnSameBranch, "A smart branch base can\'t be on the same branch.");
    dictionary.Add(CommonTypesLocalization.Name.CantSpecifyChangesetBaseOnSameBranch, "Can\'t use the changeset {0} as base because it is on the same branch.");
    // Same pattern as the branch-cycle entry above, with a changeset in {0}. The fixed sentence
    // about checking the hierarchy is shared wording.
    dictionary.Add(CommonTypesLocalization.Name.CantSpecifyCsetAsBaseForBranch, "Changeset {0} can\'t be set as base for branch {1} because a cycle relationship would be created. Check smart branch hierarchy first.");
    // {0} is followed by a period, after a sentence that already ends in one, so the argument
    // appears as a second sentence-like fragment.
    dictionary.Add(CommonTypesLocalization.Name.CantSpecifyrevnoWithsmartbranch, "Can\'t specify a revno rule if a smart branch is used. {0}.");
    dictionary.Add(CommonTypesLocalization.Name.CantUseRegularlabelAsSmartbranchStartingpoint, "Can\'t use a regular label type as starting point of a smart branch. {0}.");
    dictionary.Add(CommonTypesLocalization.Name.ChangeDeleteConflict, "Change delete conflict");
    // {0} is the change being selected and {1} the change it requires. ("b", "a") reads "To select
    // the change 'b' the change 'a' must be selected too."
    dictionary.Add(CommonTypesLocalization.Name.ChangeMustBeSelected, "To select the change \'{0}\' the change \'{1}\' must be selected too.");
    dictionary.Add(CommonTypesLocalization.Name.ChangepasswordCommandNotAvailable, "This command is only available when security config is user/password.");
    dictionary.Add(CommonTypesLocalization.Name.ChangepasswordCommandNotAvailableOnServer, "This command is only available when security config is user/password and Plastic SCM Server is not configured to use user/password security mode.");
    dictionary.Add(CommonTypesLocalization.Name.ChangesetAlreadyExists, "The specified changeset {0} already exists.");
    dictionary.Add(CommonTypesLocalization.Name.ChangesetDoesntexist, "The specified changeset {0} does not exist.");
    dictionary.Add(CommonTypesLocalization.Name.ShelveDoesntexist, "The specified shelve {0} does not exist.");
    dictionary.Add(CommonTypesLocalization.Name.ChangesetIsNotANumber, "Specified changeset is not a number: {0}.");
    dictionary.Add(CommonTypesLocalization.Name.ChangesetMoveDstBranchNotEmpty, "The destination branch is not empty.");
    // {0} is the revision and {1} the repository. The text ends with "!." as stored, so any
    // formatting keeps both characters.
    dictionary.Add(CommonTypesLocalization.Name.CheckinRevNoCo, "Revision {0} must be checked out in repository {1} to perform a check in!.");
    // Two \r\n breaks give three lines. {0} is quoted and {1} follows "cs:", so (a.txt, 42)
    // produces "The item 'a.txt' is not loaded on the changeset you are working on (cs:42)." on
    // the first line.
    dictionary.Add(CommonTypesLocalization.Name.CheckinNotLoadedItem, "The item \'{0}\' is not loaded on the changeset you are working on (cs:{1}).\r\nYou most likely updated the workspace with the item cloaked, so it wasn\'t unloaded.\r\nPlease retry the check-in operation excluding this item, then update the entire workspace to fix any inconsistency.");
    // The three "Choose…" entries end with a parenthesised instruction to type a number and carry
    // no slot. They are fixed prompts.
    dictionary.Add(CommonTypesLocalization.Name.ChooseLanguage, "Choose a language (type a number)");
    dictionary.Add(CommonTypesLocalization.Name.ChooseType, "Type of server (type a number)");
    dictionary.Add(CommonTypesLocalization.Name.ChooseWorkingMode, "Choose a mode (type a number)");
    dictionary.Add(CommonTypesLocalization.Name.CiMissingRevisionData, "The checkin operation could not be completed because an internal error occurred transferring the data. Please retry the checkin operation.");
    dictionary.Add(CommonTypesLocalization.Name.ClientCallcontextNotavailable, "The call context is not available. Aborting call.");
    // {0} and {1} sit inside parentheses after "client version" and "server version". (1, 2)
    // yields "The client version (1) doesn't match the server version (2)."
    dictionary.Add(CommonTypesLocalization.Name.ClientVersionDoesntMatch, "The client version ({0}) doesn\'t match the server version ({1}). Please update your client accordingly.");
    // The text begins with {0}, so the argument leads the sentence and supplies its
    // capitalisation. An empty argument leaves the text starting with a space.
    dictionary.Add(CommonTypesLocalization.Name.ClientWillClose, "{0} Unity VCS client can\'t continue and will be closed.");
    dictionary.Add(CommonTypesLocalization.Name.CloudForbiddenError, "Data cannot read/write to Unity VCS Cloud. There was an authentication issue. Your local date (client or server) is probably wrong. Change it to fix the issue.");
    dictionary.Add(CommonTypesLocalization.Name.CmdCantMove, "Can\'t move {0} to {1}.");
    // Single slot used once. The remaining two sentences are fixed guidance, so only the path
    // varies.
    dictionary.Add(CommonTypesLocalization.Name.CmdCantMoveSamePath, "Can\'t move {0}. The specified path is the same as the original. Please specify a different one.");
    // {0} is the source and {1} the destination, in that reading order.
    dictionary.Add(CommonTypesLocalization.Name.CmdCantMoveDstIsSubfolderSrc, "Can\'t move {0} to {1}. Destination is a subfolder from source folder.");
    dictionary.Add(CommonTypesLocalization.Name.CmdDirPrivate, "{0} is a private directory. It can\'t be moved.");
    dictionary.Add(CommonTypesLocalization.Name.CmdErrorGetrepositoryserver, "Couldn\'t connect to the server {0}.");
    // The stored text ends with a space after the period. That space is part of the value and
    // appears in any concatenation that follows it.
    dictionary.Add(CommonTypesLocalization.Name.CmdErrorItemInCi, "Can\'t undo change for item {0}, it\'s checked in. ");
    dictionary.Add(CommonTypesLocalization.Name.CmdErrorPrivateItem, "Can\'t perform operation. The item {0} is private.");
    dictionary.Add(CommonTypesLocalization.Name.CmdErrorPrivatePath, "Can\'t perform operation, current path is private.");
    dictionary.Add(CommonTypesLocalization.Name.CmdGenericItemdoesnotexist, "The item {0} does not exist in the workspace.");
    dictionary.Add(CommonTypesLocalization.Name.CmdItemDoesNotExist, "{0} does not exist.");
    dictionary.Add(CommonTypesLocalization.Name.CommentOutOfDate, "The review comment being edited does not exist anymore. Please refresh your comments view.");
    // {0} is the current length and {1} the limit: (5200, 4000) yields "Comment size is too long.
    // Its current length is 5200, whereas the maximum allowed length is 4000". There is no closing
    // period, so the number is the last character.
    dictionary.Add(CommonTypesLocalization.Name.CommentTooLong, "Comment size is too long. Its current length is {0}, whereas the maximum allowed length is {1}");
    // {0} comes after a colon at the end, so the cause text is appended directly after it.
    dictionary.Add(CommonTypesLocalization.Name.CommitFailedAndRollback, "The operation can\'t be commited, and it was cancelled: {0}");
    dictionary.Add(CommonTypesLocalization.Name.CommonAncestorSameItem, "Common Ancestor can only be calculated from revisions of the same item.");
    dictionary.Add(CommonTypesLocalization.Name.CommonAncestorSameRev, "Can\'t calculate common ancestor of the same revision.");
    dictionary.Add(CommonTypesLocalization.Name.ConfiguringLanguage, "Configuring language. These are the available languages.");
    dictionary.Add(CommonTypesLocalization.Name.ConfiguringLdap, "Configuring LDAP connection...");
    dictionary.Add(CommonTypesLocalization.Name.ConfiguringUp, "Configuring user and password settings ...");
    dictionary.Add(CommonTypesLocalization.Name.ConfiguringWorkingMode, "Select the users authentication mode. These are the available modes:");
    // The fixed sentences come first and {0} holds the returned error after a colon, so a long
    // error message simply extends the last line.
    dictionary.Add(CommonTypesLocalization.Name.ConflictCannotBeApplied, "The conflict resolution cannot be applied because it depends on resolving other conflicts. Please try to resolve conflicts in a different order. The conflict resolution returned the following error: {0}");
    dictionary.Add(CommonTypesLocalization.Name.ContentMustBeUndoCheckedout, "To perform the undo checkout operation on directory \'{0}\' its content must be included in the operation.");
    dictionary.Add(CommonTypesLocalization.Name.ControlInManager, "The control {0} is already in graphics manager.");
    dictionary.Add(CommonTypesLocalization.Name.ControlNotPrepared, "The control was not prepared yet. Try again.");
    dictionary.Add(CommonTypesLocalization.Name.CouldGetInstanceOf, "Fatal error: Couldn\'t get an instance of class {0}.");
    dictionary.Add(CommonTypesLocalization.Name.CouldntGetRepositoryFromPath, "Couldn\'t get a repository from {0}. The item may be private.");
    dictionary.Add(CommonTypesLocalization.Name.CouldntLoadAsm, "Can\'t load assembly {0}.");
    // {0} is inside parentheses after "changeset ID:". The sentences after it are fixed and tell
    // the user to undo changes.
    dictionary.Add(CommonTypesLocalization.Name.CsNotFound, "The changeset loaded in your workspace cannot be found (changeset ID: {0}). Probably someone deleted it. You need to undo your changes to restore a valid state.");
    dictionary.Add(CommonTypesLocalization.Name.CycleMoveConflict, "Cycle move conflict");
    // "DATABASEINFO" is literal uppercase text inside the message, not a placeholder, so it never
    // changes with arguments.
    dictionary.Add(CommonTypesLocalization.Name.DatabaseInfoMoreThanOneRow, "Table DATABASEINFO should have only one row.");
    dictionary.Add(CommonTypesLocalization.Name.DeactivateUserNotInLicenseList, "The user {0} is not an active user.");
    // {0} revision, {1} segment, {2} repository. The get-size, read and write blob entries use the
    // same three slots in the same order, so one argument list serves all four: (77, 0, "r") gives
    // "The data for revision 77 (segment 0) cannot be deleted from rep r."
    dictionary.Add(CommonTypesLocalization.Name.DeleteBlobError, "The data for revision {0} (segment {1}) cannot be deleted from rep {2}.");
    dictionary.Add(CommonTypesLocalization.Name.GetSizeBlobError, "The size of the data for revision {0} (segment {1}) cannot be obtained from rep {2}.");
    dictionary.Add(CommonTypesLocalization.Name.DestNotFound, "Destination object not found.");
    dictionary.Add(CommonTypesLocalization.Name.DestinationAlreadyExist, "Can\'t move. Destination {0} already exists. Overwriting items is not allowed");
    dictionary.Add(CommonTypesLocalization.Name.DestinationDirectoryMustBeCheckedoutToMove, "To move {0} the destination directory must be checked out.");
    // {0} is the move source and {1} the destination, both quoted. The sentence makes the check-in
    // of {0} depend on {1}.
    dictionary.Add(CommonTypesLocalization.Name.DestinationMustBeCheckedin, "The move source \'{0}\' can\'t be checkedin without check-in the destination \'{1}\'.");
    dictionary.Add(CommonTypesLocalization.Name.DirIdentical, "Directories are identical.");
    dictionary.Add(CommonTypesLocalization.Name.DirectoryAlreadyExists, "Directory {0} already exists.");
    dictionary.Add(CommonTypesLocalization.Name.DirectoryNotExist, "The directory {0} does not exist.");
    dictionary.Add(CommonTypesLocalization.Name.DivergentMoveConflict, "Divergent move conflict");
    dictionary.Add(CommonTypesLocalization.Name.DoesNotExist, "{0} does not exist.");
    dictionary.Add(CommonTypesLocalization.Name.DomainNotAvailable, "Domain controller is not available.");
    dictionary.Add(CommonTypesLocalization.Name.DuplicatedArg, "Duplicated argument {0}.");
    dictionary.Add(CommonTypesLocalization.Name.ElementIsNotCi, "The element {0} is not checked in the current workspace.");
    dictionary.Add(CommonTypesLocalization.Name.ElementIsNotCo, "The element {0} is not checked out in the current workspace.");
    // Language names are stored as ordinary entries. In this English table the values are the
    // English words, and the Spanish-name entry further down is also given in English.
    dictionary.Add(CommonTypesLocalization.Name.English, "English");
    dictionary.Add(CommonTypesLocalization.Name.ErrorCantCreateDatabase, "The database {0} can\'t be created. Check the server log (plastic.server.log). Error: {1}");
    // Four \r\n breaks give five lines. {0} is the list of compatible versions and {1} the quoted
    // signature that was found. The double-hyphen option and the command in single quotes are
    // literal text.
    dictionary.Add(CommonTypesLocalization.Name.ErrorCantImportInvalidPackage, "Incompatible replication package version.\r\nThe compatible versions are: {0}.\r\nThe signature found was \'{1}\', which doesn\'t relate to a known version.\r\nIf the replication package was generated using the client, try to generate it again using argument \'--package-version\'.\r\nUse \'cm pull --help\' for further information.");
    dictionary.Add(CommonTypesLocalization.Name.ErrorCantReplicateSameRepository, "Error, cannot replicate in the same repository.");
    dictionary.Add(CommonTypesLocalization.Name.ErrorCreatingBranchBaseNoCsetOnParentBranch, "The branch base has not been set because the parent branch has no changesets on it. Maybe the parent branch is not a smart branch.");
    // {0} is the server name and {1} the error after "Error:". The log file name in parentheses is
    // fixed.
    dictionary.Add(CommonTypesLocalization.Name.ErrorDatabaseOpen, "Plastic SCM server {0} wasn\'t able to open a connection to the database. Check the server log (plastic.server.log). Error: {1}");
    dictionary.Add(CommonTypesLocalization.Name.ErrorExecutingQuery, "There was an error executing the query {0}. {1}.");
    dictionary.Add(CommonTypesLocalization.Name.ErrorExecutingUpgradeCommand, "Error executing upgrade command: {0}.");
    dictionary.Add(CommonTypesLocalization.Name.ErrorIncorrectRepserverspec, "The server spec is not correct: {0}.");
    dictionary.Add(CommonTypesLocalization.Name.ErrorLinkingMergeNoChangeset, "Trying to merge-link an object that is not a changeset: ObjectId {0}.");
    // One slot after "ObjectId", the same shape as the entry above, so both are formatted with a
    // single id.
    dictionary.Add(CommonTypesLocalization.Name.ErrorLinkingMergeNoLink, "Trying to merge-link an object that is not a changeset or a interval merge-link: ObjectId {0}.");
    dictionary.Add(CommonTypesLocalization.Name.ErrorNotValidTriggerType, "The trigger type \'{0}\' is not valid for the specified server.");
    dictionary.Add(CommonTypesLocalization.Name.ErrorOperation, "The {0} operation finished with errors.");
    dictionary.Add(CommonTypesLocalization.Name.ErrorOwnerNull, "Error, the owner is null when leaving the cache.");
    // In a regular C# literal, \" yields a double quote, so the two command names appear in double
    // quotes in the result. {0} is the file and {1} the error at the end.
    dictionary.Add(CommonTypesLocalization.Name.ErrorServerconfighaserrors, "The server configuration file {0} contains errors. Plastic Server is not correctly configured. Execute \"plasticd configure\" to configure server on text mode, or \"configureserver\" to launch the gui server configuration wizard. The error is {1}.");
    // Same escaped double quotes as above but with only {0}, since no error detail is appended.
    dictionary.Add(CommonTypesLocalization.Name.ErrorServerconfignotfound, "Server config file {0} not found. Plastic Server is not correctly configured. Execute \"plasticd configure\" to configure server on text mode, or \"configureserver\" to launch the gui server configuration wizard.");
    dictionary.Add(CommonTypesLocalization.Name.ErrorSettingItemAttributes, "There was a problem setting file attributes of item {0}: {1}");
    dictionary.Add(CommonTypesLocalization.Name.ErrorSpecifiedBranchbasealreadyexists, "The specified branch base for branch br:{0} already exists.");
    // Four slots. {0} and {1} are joined by a literal hyphen, then {2} and {3} follow with spaces:
    // ("before", "checkin", "t1", "x") gives "Error trying to run trigger before-checkin t1 x."
    dictionary.Add(CommonTypesLocalization.Name.ErrorTriggerException, "Error trying to run trigger {0}-{1} {2} {3}.");
    // {2} is wrapped in square brackets, which are plain text to composite formatting. {3} is
    // followed by a period, so an argument that already ends in one produces two.
    dictionary.Add(CommonTypesLocalization.Name.ErrorTriggerResult, "The trigger {0}-{1} [{2}] failed. {3}.");
    // An uppercase label with no slot. The "NOT GROUPED USERS" and "OWNER" entries further down
    // follow the same style and can be used as they are without formatting.
    dictionary.Add(CommonTypesLocalization.Name.EverybodyKey, "ALL USERS");
    dictionary.Add(CommonTypesLocalization.Name.EvilTwinConflict, "Evil twin conflict");
    dictionary.Add(CommonTypesLocalization.Name.FailConnectionRepServer, "Couldn\'t connect to repository server {0}.");
    dictionary.Add(CommonTypesLocalization.Name.FailedCreateWorkspace, "Failed to create workspace \'{0}\' on \'{1}\'");
    dictionary.Add(CommonTypesLocalization.Name.FetchWithNoDataNotSupported, "The server {0} doesn\'t support the fetch with no data. Please upgrade the server.");
    dictionary.Add(CommonTypesLocalization.Name.FileAlreadyExists, "File {0} already exists.");
    dictionary.Add(CommonTypesLocalization.Name.FilesIdentical, "Files are identical.");
    dictionary.Add(CommonTypesLocalization.Name.FindSortingPaginationNotSupported, "The server {0} doesn\'t support sorting or pagination. Please upgrade the server.");
    // {0} is quoted and names the server. The contact address is fixed text with no placeholder.
    dictionary.Add(CommonTypesLocalization.Name.FipsCompliantServerEncryptionNoAllowed, "The server \'{0}\' requires encryption, but it\'s not allowed for FIPS compliant servers. Please contact helpdesk@vendor.example for further info.");
    dictionary.Add(CommonTypesLocalization.Name.FormatAndXmlModifiersIncompatible, "--xml and --format modifiers are not compatible and cannot be used together.");
    dictionary.Add(CommonTypesLocalization.Name.GameUiCheckinConflictsError, "The checkin/shelve operation cannot be completed because some local changes cannot be applied on the current server version. Please check the conflicts between your local changes and the current server version.");
    dictionary.Add(CommonTypesLocalization.Name.GameUiCiHeadOutOfDateError, "The checkin operation cannot be completed because new changes were created in the repository \'{0}\' since the operation began. Please retry the checkin operation to take into account the new server changes.");
    // {0} is the quoted xlink. The second sentence is fixed.
    dictionary.Add(CommonTypesLocalization.Name.GameuiCiInsideUnresolvedXlinkNotAllowed, "The xlink \'{0}\' cannot be resolved. Changes under an unresolved xlink cannot be checked in.");
    // The whole value is "{0}", so formatting returns the argument's string form with nothing
    // added. A null argument formats as an empty string. The same holds for the trigger-message
    // entry further down.
    dictionary.Add(CommonTypesLocalization.Name.GenericException, "{0}");
    dictionary.Add(CommonTypesLocalization.Name.GenericInvalidCredentials, "Invalid user credentials.");
    dictionary.Add(CommonTypesLocalization.Name.GetClientContext, "Can\'t get client user and machine context.");
    dictionary.Add(CommonTypesLocalization.Name.GetRevinfo, "Could not get revision information for {0}.");
    dictionary.Add(CommonTypesLocalization.Name.GitConnectionDoesntExist, "Git connection doesn\'t exist.");
    dictionary.Add(CommonTypesLocalization.Name.GitServerAddressNotAllowed, "Can\'t connect to the Git server \'{0}\': its address is not allowed.");
    dictionary.Add(CommonTypesLocalization.Name.GitWorkspacePushFailed, "The push operation failed.");
    dictionary.Add(CommonTypesLocalization.Name.HideUnhideBranchNotSupported, "The server {0} doesn\'t support hiding / unhiding branches. Please upgrade the server.");
    dictionary.Add(CommonTypesLocalization.Name.HydrateNotSupported, "The server {0} doesn\'t support hydrate. Please upgrade the server.");
    // Two modes inside parentheses: client first in {0}, server second in {1}.
    dictionary.Add(CommonTypesLocalization.Name.IncompatibleAuthModes, "The client authentication mode ({0}) doesn\'t match the server authentication mode ({1}).");
    dictionary.Add(CommonTypesLocalization.Name.IncorrectAttClientSpec, "Incorrect attribute specified: {0}.");
    dictionary.Add(CommonTypesLocalization.Name.IncorrectBrClientSpec, "Incorrect branch specified: {0}.");
    dictionary.Add(CommonTypesLocalization.Name.IncorrectBrSpec, "Incorrect branch specified.");
    dictionary.Add(CommonTypesLocalization.Name.IncorrectCsClientSpec, "Incorrect changeset specified: {0}.");
    dictionary.Add(CommonTypesLocalization.Name.IncorrectLbClientSpec, "Incorrect label specified: {0}.");
    // The "Incorrect … specified: {0}." family uses one slot followed by a period. The branch
    // entry without a slot further down is a separate key with its own text.
    dictionary.Add(CommonTypesLocalization.Name.IncorrectRepClientSpec, "Incorrect repository specified: {0}.");
    dictionary.Add(CommonTypesLocalization.Name.IncorrectSpec, "An incorrect spec has been specified.");
    dictionary.Add(CommonTypesLocalization.Name.InvalidChildrenitemchangetype, "Param type must be a valid ChildrenItemChangeType defined element.");
    dictionary.Add(CommonTypesLocalization.Name.InvalidConnectionEncoding, "The DB connection string has no valid encoding or none at all.");
    // {0} holds the server error after a colon at the end of the sentence.
    dictionary.Add(CommonTypesLocalization.Name.InvalidCredentials, "Active Directory or LDAP: Invalid credentials username, password or domain are not valid. Server error: {0}");
    dictionary.Add(CommonTypesLocalization.Name.InvalidCsetToLabel, "Cannot label the changeset {0}");
    dictionary.Add(CommonTypesLocalization.Name.InvalidCulture, "Can\'t change to this language. Previous language will be set.");
    dictionary.Add(CommonTypesLocalization.Name.InvalidDatabaseVersion, "Invalid database version: {0}.");
    dictionary.Add(CommonTypesLocalization.Name.InvalidDb, "The {0} provider is not supported in this edition.");
    dictionary.Add(CommonTypesLocalization.Name.InvalidDiffchildtype, "Param child must be a valid childType defined element.");
    dictionary.Add(CommonTypesLocalization.Name.InvalidDomain, "Active Directory: Invalid domain: {0}.");
    dictionary.Add(CommonTypesLocalization.Name.InvalidEncoding, "Specified encoding is not valid: {0}");
    dictionary.Add(CommonTypesLocalization.Name.InvalidLanguage, "Invalid language: {0}.");
    dictionary.Add(CommonTypesLocalization.Name.InvalidHashAlgorithmType, "Invalid hash algorithm type \'{0}\'.");
    // {0} is the length and {1} the algorithm name, quoted. (20, "x") gives "Invalid hash length
    // 20 for hash algorithm 'x'."
    dictionary.Add(CommonTypesLocalization.Name.InvalidHashLength, "Invalid hash length {0} for hash algorithm \'{1}\'.");
    dictionary.Add(CommonTypesLocalization.Name.InvalidLdapConfigData, "Invalid parameters for LDAP in client config file.");
    dictionary.Add(CommonTypesLocalization.Name.InvalidLdapType, "Invalid LDAP server type: {0}.");
    // {0} sits before the fixed rule that a module name must not be empty or contain a slash, so
    // an empty argument yields "Invalid module name . It can't…".
    dictionary.Add(CommonTypesLocalization.Name.InvalidModuleName, "Invalid module name {0}. It can\'t be empty and can\'t contain /");
    // The trailing space after the period is part of the stored value, as in the "Invalid value. "
    // and "Error: " entries below. Text concatenated after it is therefore separated by exactly
    // one space.
    dictionary.Add(CommonTypesLocalization.Name.InvalidOption, "Invalid option. ");
    dictionary.Add(CommonTypesLocalization.Name.InvalidOrganizationType, "Invalid organization type \'{0}\'.");
    dictionary.Add(CommonTypesLocalization.Name.InvalidOs, "The Operating System is not supported in this edition.");
    dictionary.Add(CommonTypesLocalization.Name.InvalidParameter, "Invalid parameter: {0}.");
    // Three slots: the parameter name and its lower and upper bounds. ("port", 1, 65535) gives
    // "Error: parameter port must be a value between 1 and 65535."
    dictionary.Add(CommonTypesLocalization.Name.InvalidParameterRange, "Error: parameter {0} must be a value between {1} and {2}.");
    dictionary.Add(CommonTypesLocalization.Name.InvalidRevisionType, "Invalid revision type: {0}.");
    dictionary.Add(CommonTypesLocalization.Name.InvalidServer, "Active Directory: The server {0} is not valid.");
    // The square brackets and "://" are plain text. Only curly braces are format syntax, so any
    // new text that needs a literal brace must write it doubled as {{ or }} or formatting will
    // throw.
    dictionary.Add(CommonTypesLocalization.Name.InvalidServerFormat, "The server \'{0}\' has a not valid format. The server valid format is: [protocol://][organization@]server");
    dictionary.Add(CommonTypesLocalization.Name.InvalidSname, "Invalid value for Sname.");
    dictionary.Add(CommonTypesLocalization.Name.InvalidUpConfigData, "Invalid parameters user/password in client config file.");
    dictionary.Add(CommonTypesLocalization.Name.InvalidValue, "Invalid value. ");
    dictionary.Add(CommonTypesLocalization.Name.InvalidWorkingMode, "Invalid SEID working mode in configuration file.");
    dictionary.Add(CommonTypesLocalization.Name.InvalidWorkingModeConf, "Invalid working mode: {0}.");
    dictionary.Add(CommonTypesLocalization.Name.InvalidWorkingModeWinseid, "Trying to access library with an invalid mode: {0}.");
    dictionary.Add(CommonTypesLocalization.Name.IsnotFile, "{0} must be a file, not a directory.");
    dictionary.Add(CommonTypesLocalization.Name.IsnotWk, "{0} is not in a workspace.");
    // {0} is the item and {1} its quoted path, in that order.
    dictionary.Add(CommonTypesLocalization.Name.ItemAlreadyLoadedOnTree, "The item {0} is already loaded on tree on path \'{1}\'.");
    // {1} is inside a parenthesised, quoted "last known path", so an empty path still prints the
    // quotes: ''.
    dictionary.Add(CommonTypesLocalization.Name.ItemCannotBeFoundOnTree, "The item {0} cannot be found on tree (last known path for item: \'{1}\').");
    dictionary.Add(CommonTypesLocalization.Name.ItemCannotBeMovedInsideItself, "The item \'{0}\' cannot be moved inside itself \'{1}\'.");
    dictionary.Add(CommonTypesLocalization.Name.ItemCantBeFoundOnDir, "The item {0} couldn\'t be found in the directory.");
    dictionary.Add(CommonTypesLocalization.Name.ItemExists, "The item {0} already exists!");
    dictionary.Add(CommonTypesLocalization.Name.ItemHandlerNotFound, "Couldn\'t get ItemHandler from server {0}.");
    dictionary.Add(CommonTypesLocalization.Name.ItemIsnotInWk, "The item {0} is not in a workspace.");
    // Three slots: the item, then two quoted paths, so one call shows both locations at once.
    dictionary.Add(CommonTypesLocalization.Name.ItemLoadedTwiceOnTree, "The item {0} is loaded twice at \'{1}\' and \'{2}\'. Please remove one of them.");
    dictionary.Add(CommonTypesLocalization.Name.ItemLockOutOfDate, "Cannot checkout \'{0}\' because you don\'t have the latest version. You will need to undo your changes to update to latest and lock. If you really need to preserve your changes, back them up manually. Please remember to lock this file in the future before making changes.");
    // {1} appears twice and {0} once, so two arguments fill three spots: ("a", "b") gives "Cannot
    // undo 'a' because there is a dependency on 'b'. Add 'b' to the command arguments and retry."
    dictionary.Add(CommonTypesLocalization.Name.ItemMustBeUndoCheckedout, "Cannot undo \'{0}\' because there is a dependency on \'{1}\'. Add \'{1}\' to the command arguments and retry.");
    dictionary.Add(CommonTypesLocalization.Name.ItemNotFound, "Item {0} not found.");
    dictionary.Add(CommonTypesLocalization.Name.ItemNotFoundInDirectory, "The item {0} couldn\'t be found in the directory.");
    dictionary.Add(CommonTypesLocalization.Name.ItemNotFoundInTree, "Item {0} could not be found in the tree. The new tree cannot be built.");
    dictionary.Add(CommonTypesLocalization.Name.ItemNotFoundOnVirtualAncestor, "Item {0} not foung in virtual ancestor.");
    dictionary.Add(CommonTypesLocalization.Name.ItemRevisionCantBeFoundOnCset, "The selected changeset doesn\'t contain a revision for the item");
    // {1} appears three times, {0} and {2} once each, so three arguments cover five spots. {2}
    // names the current branch and {1} the branch holding the latest version.
    dictionary.Add(CommonTypesLocalization.Name.ItemSmartLockDifferentBranchOutOfDate, "Cannot checkout \'{0}\' because you didn\'t load the latest version in the branch \'{1}\'. You will need to undo your changes and merge from \'{1}\' or re-create your current branch \'{2}\' from latest changeset in \'{1}\' and lock. If you really need to preserve your changes, back them up manually.");
    // {1} appears twice and {2} once inside parentheses. The sentence ties the lock's release to
    // {1} being merged into {2}.
    dictionary.Add(CommonTypesLocalization.Name.ItemSmartLockRetainedOutOfDate, "Cannot checkout \'{0}\' because there is already an existing lock retained in branch \'{1}\'. You can only checkout the file from that branch or when the lock is released (branch \'{1}\' is merged in \'{2}\'). If you really need to preserve your changes, back them up manually.");
    dictionary.Add(CommonTypesLocalization.Name.ItempathNotInWk, "Item path not in workspace: {0}.");
    // {0} is a single string for whoever holds the checkouts. Formatting does not join lists, so
    // several owners must already be combined by the caller.
    dictionary.Add(CommonTypesLocalization.Name.ItemsAlreadyLocked, "These items are exclusively checked out by: {0}");
    dictionary.Add(CommonTypesLocalization.Name.LabelDoesntexist, "The specified label {0} does not exist.");
    dictionary.Add(CommonTypesLocalization.Name.LbNotFound, "The specified label can\'t be found.");
    dictionary.Add(CommonTypesLocalization.Name.LdapAccountLocked, "The account for \'{0}\' is currently locked. Please try again later.");
    dictionary.Add(CommonTypesLocalization.Name.LdapDomain, "LDAP domain");
    dictionary.Add(CommonTypesLocalization.Name.LdapEmptyPassword, "The provided password is empty");
    dictionary.Add(CommonTypesLocalization.Name.LdapException, "An error occurred in the LDAP server: {0}");
    dictionary.Add(CommonTypesLocalization.Name.LdapPassword, "LDAP password");
    // "[389]" is literal text in square brackets, not a format item. It is the well-known default
    // LDAP port shown beside the prompt.
    dictionary.Add(CommonTypesLocalization.Name.LdapPort, "LDAP port [389]");
    dictionary.Add(CommonTypesLocalization.Name.LdapReconnectException, "Error trying to connect with LDAP server {0}");
    dictionary.Add(CommonTypesLocalization.Name.LdapServer, "LDAP server: {0}");
    dictionary.Add(CommonTypesLocalization.Name.LdapUser, "LDAP user");
    // {0} is the expiration date placed after the fixed sentence. The date's format comes entirely
    // from the argument's string form.
    dictionary.Add(CommonTypesLocalization.Name.LicenseDateExpired, "Limited by date evaluation license has expired. Expiration date {0}.");
    dictionary.Add(CommonTypesLocalization.Name.LicenseDaysExpired, "Limited by days evaluation license has expired.");
    dictionary.Add(CommonTypesLocalization.Name.LicenseNotFound, "Plastic SCM server can\'t work without a license file.");
    dictionary.Add(CommonTypesLocalization.Name.LicenseRemotelyDisabled, "Your auto-renewal license has been disabled by an administrator. Please contact helpdesk@vendor.example for further info.");
    // {0} is the license kind and {1} the edition. The order matters because the sentence says a
    // {0} license cannot be used with a {1} edition.
    dictionary.Add(CommonTypesLocalization.Name.LicenseVersionInvalid, "Can\'t use a {0} license with a {1} edition of Plastic SCM.");
    dictionary.Add(CommonTypesLocalization.Name.ListLocksByRepNotSupported, "The server {0} doesn\'t support listing locks by repository. Please upgrade the server to use Smart Locks feature.");
    dictionary.Add(CommonTypesLocalization.Name.LkNotFound, "Couldn\'t find a link of type {0}.");
    dictionary.Add(CommonTypesLocalization.Name.LoadSpec, "Can\'t load the given spec.");
    dictionary.Add(CommonTypesLocalization.Name.LoadedTwiceConflict, "Item loaded twice conflict");
    dictionary.Add(CommonTypesLocalization.Name.MergeBrNecessary, "Can\'t perform a merge if no checkout branch is specified.");
    dictionary.Add(CommonTypesLocalization.Name.MergeDestRevNotCo, "The destination revision of a mergebranch must be checked out!.");
    dictionary.Add(CommonTypesLocalization.Name.MergeCouldNotCheckRules, "Cannot perform the merge. The Merge Rules system can\'t be initialized. Something unexpected happened. Contact support.");
    // {0} is the source branch and {1} the target, both quoted, as in the three Merge Rules
    // entries after it.
    dictionary.Add(CommonTypesLocalization.Name.MergeDidNotSatisfyRulesSrcBranchWasNotReviewed, "Cannot perform the merge because of the Merge Rules. Review the branch \'{0}\' to merge it to \'{1}\'.");
    dictionary.Add(CommonTypesLocalization.Name.MergeDidNotSatisfyRulesNoMatch, "The current Merge Rules configuration doesn\'t allow branch \'{0}\' to be merged into \'{1}\'.");
    // {0} is the target branch and {1} the branch that is not a direct child. The parent-rule
    // entry on the next line uses the same roles.
    dictionary.Add(CommonTypesLocalization.Name.MergeDidNotSatisfyRulesNotFromChildren, "The current Merge Rules configuration only allows merges to branch \'{0}\' from its children, and branch \'{1}\' isn\'t a direct child.");
    dictionary.Add(CommonTypesLocalization.Name.MergeDidNotSatisfyRulesNotFromParent, "The current Merge Rules configuration only allows merges to branch \'{0}\' from its parent, and branch \'{1}\' isn\'t its parent branch.");
    dictionary.Add(CommonTypesLocalization.Name.MergeDstMustBeCo, "Merge destination is not checked out: ObjectId {0}.");
    // {0} is the changeset to merge from and {1} the loaded changeset. The long fixed explanation
    // follows, so only these two values vary.
    dictionary.Add(CommonTypesLocalization.Name.MergeNeeded, "A merge is needed from changeset {0} to changeset {1} (the changeset you are currently loading) in order to checkin. The checkin operation cannot continue. It is necessary to solve the conflicts by merging your current workspace contents with the latest contents of the branch you are currently working on. Then, you can retry the checkin operation.");
    dictionary.Add(CommonTypesLocalization.Name.MergeNotLocateDestRev, "Can\'t locate destination revision of merge operation.");
    dictionary.Add(CommonTypesLocalization.Name.MergeOpsCannotBeApplied, "The following merge operations cannot be applied: {0}");
    // Escaped double quotes give "Merge-to" and "Merge from" in double quotes, and \r\n moves the
    // instruction to a second line. {0} follows "cs:" and {1} follows "br:".
    dictionary.Add(CommonTypesLocalization.Name.MergeToFoundConflicts, "The \"Merge-to\" operation cannot be executed because the merge from changeset cs:{0} to branch br:{1} has conflicts.\r\nIt is necessary to run a \"Merge from\" operation from a workspace to resolve those conflicts.");
    // Same two-line layout and slots as the entry above, with the added clause about encrypted
    // file conflicts.
    dictionary.Add(CommonTypesLocalization.Name.MergeToFoundEncryptedConflicts, "The \"Merge-to\" operation cannot be executed because the merge from changeset cs:{0} to branch br:{1} has file conflicts that cannot be resolved as they are encrypted.\r\nIt is necessary to run a \"Merge from\" operation from a workspace to resolve those conflicts.");
    dictionary.Add(CommonTypesLocalization.Name.MergeTypeNotFound, "Can\'t find the merge type");
    dictionary.Add(CommonTypesLocalization.Name.MergeUpdateWithLocallyChanged, "The update operation cannot be performed because an item locally changed exists: {0}. Please try a merge.");
    dictionary.Add(CommonTypesLocalization.Name.MergeWithNotLoadedDestRev, "Merge destination revision can\'t be \'not loaded\'.");
    // Three quoted slots: the id, the organization, and the existing value it fails to match, in
    // that order.
    dictionary.Add(CommonTypesLocalization.Name.MigratedOrganizationGenesisIdMismatch, "Genesis ID \'{0}\' for organization \'{1}\' doesn\'t match existing \'{2}\'.");
    dictionary.Add(CommonTypesLocalization.Name.MissingExternalStorageConfiguration, "The revision data is stored on an external storage, but no external storage was defined. Please add the external storage configuration on the server database configuration.");
    dictionary.Add(CommonTypesLocalization.Name.MissingOrganization, "No organization has been provided. You need to work against a specific organization.");
    dictionary.Add(CommonTypesLocalization.Name.MkAlreadyExists, "The label {0} already exists.");
    dictionary.Add(CommonTypesLocalization.Name.MsgError, "Error: ");
    dictionary.Add(CommonTypesLocalization.Name.MsgNoSelector, "There is no selector for this workspace. {0}");
    dictionary.Add(CommonTypesLocalization.Name.NoApplicationToOpen, "There is no application selected to open the specified file {0}.");
    dictionary.Add(CommonTypesLocalization.Name.NoCoBrFound, "No checkout branch found.");
    // Three slots: source changeset, destination changeset and repository. The closing advice
    // about replicating the branch is fixed.
    dictionary.Add(CommonTypesLocalization.Name.NoCommonAncestor, "Cannot merge from source changeset {0} to destination changeset {1} in the repository {2}. A common ancestor could not be found. Make sure that you replicated the branch containing it.");
    dictionary.Add(CommonTypesLocalization.Name.NoCommonAncestorBasedOnId, "The common ancestor can\'t be computed based on a revision Id.");
    dictionary.Add(CommonTypesLocalization.Name.NoContactRepInSelector, "Could not contact repository in selector: {0}.");
    dictionary.Add(CommonTypesLocalization.Name.NoDataInDomain, "Can\'t search groups in this domain. Invalid domain. ({0}).");
    dictionary.Add(CommonTypesLocalization.Name.NoDatabaseConfiguration, "There is no database configuration for the requested provider: {0}.");
    dictionary.Add(CommonTypesLocalization.Name.NoDomainControllerInAdworkingmode, "Couldn\'t find a domain controller in session {0}. This account might not configured under an Active Directory Server. Change your configuration to LDAPWorkingMode and set LDAP credentials.");
    dictionary.Add(CommonTypesLocalization.Name.NoPreviousRevisionAvailable, "There is no previous revision for this item.");
    // {0} is the object and {1} an example of a full specification. Both are quoted, so the second
    // argument should be a complete spec string.
    dictionary.Add(CommonTypesLocalization.Name.NoRepForClientSpec, "Can\'t find repository for object \'{0}\'. The command has to either include a full object specification (including repository) like \'{1}\' or be run inside a workspace.");
    dictionary.Add(CommonTypesLocalization.Name.NoRootRevision, "Can\'t find the root revision. Id: {0}.");
    dictionary.Add(CommonTypesLocalization.Name.NoRowsInQuery, "The query did not return any row");
    dictionary.Add(CommonTypesLocalization.Name.NoSelectorOnWks, "Trying to work with an empty workspace selector.");
    dictionary.Add(CommonTypesLocalization.Name.NoSuchObject, "Can\'t get the GoupInfoObject.");
    dictionary.Add(CommonTypesLocalization.Name.NoSuchUser, "No such user: {0}.");
    dictionary.Add(CommonTypesLocalization.Name.NoWorkspaceSelected, "There is no workspace selected.");
    dictionary.Add(CommonTypesLocalization.Name.NotChangedInCurrentWorkspace, "The item \'{0}\' is not changed in current workspace");
    dictionary.Add(CommonTypesLocalization.Name.NotEmptyIostatsFolder, "Error: disk test path not empty. Path: {0}");
    dictionary.Add(CommonTypesLocalization.Name.NotEnoughDiskSizeIostatsFolder, "Error: not enough disk space to perform disk test. Please specify another path or free up disk space. Path: {0}");
    dictionary.Add(CommonTypesLocalization.Name.NotFoundGroupInGroupList, "Referenced group \'{0}\' has not been found in group list.");
    dictionary.Add(CommonTypesLocalization.Name.NotFoundUserInUserList, "Referenced user \'{0}\' has not been found in user list.");
    dictionary.Add(CommonTypesLocalization.Name.NotGroupedUsersKey, "NOT GROUPED USERS");
    dictionary.Add(CommonTypesLocalization.Name.NotImplementedYet, "Not implemented yet.");
    dictionary.Add(CommonTypesLocalization.Name.NotLoaded, "{0} can\'t be loaded in the current workspace.");
    dictionary.Add(CommonTypesLocalization.Name.NotValidDirectoryconflicttype, "Param type must be a valid DirectoryConflictType defined element.");
    dictionary.Add(CommonTypesLocalization.Name.NotValidFileconflictty, "Param type must be a valid FileConflictType defined element.");
    dictionary.Add(CommonTypesLocalization.Name.NotValidQuery, "Invalid query.");
    dictionary.Add(CommonTypesLocalization.Name.NotValidSpecializedtype, "Remove type isn\'t a valid type for SpecializeType method.");
    dictionary.Add(CommonTypesLocalization.Name.NullPath, "Path cannot be null.");
    dictionary.Add(CommonTypesLocalization.Name.NullRevInfoNoSelector, "Could not obtain revision info for root item. Trying to work with an empty selector?.");
    dictionary.Add(CommonTypesLocalization.Name.ObjectLocked, "The object is currently locked. Try later. {0}.");
    // The slots appear out of numeric order and {1} is used twice, because arguments are bound by
    // index. ("wk1", "update") gives "An existing update operation has locked the workspace 'wk1'.
    // Please wait for the update operation to finish."
    dictionary.Add(CommonTypesLocalization.Name.WorkspaceLocked, "An existing {1} operation has locked the workspace \'{0}\'. Please wait for the {1} operation to finish.");
    // No slot. This entry and the next differ only in the protocol name, OpenID versus SAML, both
    // used as plain text.
    dictionary.Add(CommonTypesLocalization.Name.OidcStateAuthenticationPending, "The OpenID authentication is not finished.");
    dictionary.Add(CommonTypesLocalization.Name.SamlStateAuthenticationPending, "The SAML authentication is not finished.");
    dictionary.Add(CommonTypesLocalization.Name.ObjectWithoutGuid, "The guid for the object {0} has not been found.");
    dictionary.Add(CommonTypesLocalization.Name.OnlyAdminCanAcceptCert, "Only the server administrator can accept a certificate on the server.");
    dictionary.Add(CommonTypesLocalization.Name.OnlyAdminCanExecuteAdminCommand, "Only the server administrator can execute an admin command.");
    dictionary.Add(CommonTypesLocalization.Name.OnlyAdminCanFetchWithNoData, "Only the server administrator can fetch with no data.");
    dictionary.Add(CommonTypesLocalization.Name.OnlyAdminCanCreateRemoveLocks, "Only the server administrator can create or remove locks.");
    dictionary.Add(CommonTypesLocalization.Name.OnlyAdminCanRenewLicense, "Only the server administrator can renew the license.");
    dictionary.Add(CommonTypesLocalization.Name.OnlyAdminCanSetServerEncryption, "Only the server administrator can configure the encryption for a server.");
    dictionary.Add(CommonTypesLocalization.Name.OperationCanceled, "Operation canceled by user.");
    dictionary.Add(CommonTypesLocalization.Name.OperationNotApplicableToWorkspaces, "This operation is not applicable to workspaces.");
    dictionary.Add(CommonTypesLocalization.Name.OrganizationAlreadyExists, "Organization \'{0}\' already exists.");
    dictionary.Add(CommonTypesLocalization.Name.OrganizationDbCannotBeCreated, "The DB \'{0}\' for organization \'{1}\' cannot be created. Please try again later. If the problem persists, please contact with support.");
    dictionary.Add(CommonTypesLocalization.Name.OrganizationDoesNotExist, "Organization \'{0}\' doesn\'t exist.");
    // {0} is the quoted organization. The dashboard and contact details that follow are fixed text
    // with no placeholder.
    dictionary.Add(CommonTypesLocalization.Name.OrganizationIsDisabled, "Organization \'{0}\' is disabled. Please activate it from your dashboard at dashboard.example. Do not hesitate to contact us at helpdesk@vendor.example if you have any questions.");
    dictionary.Add(CommonTypesLocalization.Name.OrganizationIsDeleting, "Organization \'{0}\' is no longer available. Do not hesitate to contact us at helpdesk@vendor.example if you have any questions.");
    dictionary.Add(CommonTypesLocalization.Name.OrganizationIsMissing, "Missing organization. No organization found in the call.");
    dictionary.Add(CommonTypesLocalization.Name.OrganizationIsMigrating, "We\'re currently upgrading cloud organization \'{0}\'. This process can take several hours, please try again later. For more information please contact support at helpdesk@vendor.example.");
    // {0} is the status and {1} the organization, both quoted, so ("x", "org") reads "Invalid
    // status 'x' in organization 'org'."
    dictionary.Add(CommonTypesLocalization.Name.OrganizationInvalidStatus, "Invalid status \'{0}\' in organization \'{1}\'.");
    dictionary.Add(CommonTypesLocalization.Name.OrganizationMembersEmpty, "Unable to retrieve Cloud authentication information. Please try again later. Contact us at helpdesk@vendor.example if the problem persists.");
    dictionary.Add(CommonTypesLocalization.Name.OrganizationWithIdDoesNotExist, "Organization with ID {0} doesn\'t exist.");
    dictionary.Add(CommonTypesLocalization.Name.OrganizationsFileNotFound, "Organizations cannot be used since the file \'{0}\' was not found.");
    // {0} is a count and the "1" after it is fixed text. An argument of 3 gives "3 orphan folders
    // detected in tree. Only 1 (the root) is expected", with no closing period.
    dictionary.Add(CommonTypesLocalization.Name.OrphanFoldersDetected, "{0} orphan folders detected in tree. Only 1 (the root) is expected");
    dictionary.Add(CommonTypesLocalization.Name.OrphanTransaction, "A previous operation was not properly finished. Please try again.");
    dictionary.Add(CommonTypesLocalization.Name.OwnerKey, "OWNER");
    dictionary.Add(CommonTypesLocalization.Name.ParameterNotPresent, "Parameter {0} is not present or is not valid.");
    dictionary.Add(CommonTypesLocalization.Name.ParentCo, "The parent directory {0} must be checked out to add {1}.");
    dictionary.Add(CommonTypesLocalization.Name.ParentCoToRemove, "To remove {0} the parent directory must be checked out.");
    dictionary.Add(CommonTypesLocalization.Name.ParentCoToRestore, "The parent directory {0} must be checked out to restore {1}.");
    dictionary.Add(CommonTypesLocalization.Name.ParentDirectoryMustBeCheckedoutToMove, "To move {0} the parent directory must be checked out.");
    dictionary.Add(CommonTypesLocalization.Name.ParentNotInRep, "Item {0} can\'t be added to repository because its parent {1} can\'t be loaded.");
    dictionary.Add(CommonTypesLocalization.Name.ParentRepositoryDoesNotExist, "Module can\'t be created because parent repository doesn\'t exist.");
    // Each \r\n\r\n pair is two line breaks, which leaves a blank line and splits the value into
    // three paragraphs. There is no slot, and the create and update variants below differ only in
    // a few verbs.
    dictionary.Add(CommonTypesLocalization.Name.PathAlreadyExistsBranchesCreate, "Unable to create the secured path. There is another secured path (without tag) applied to the same list of branches.\r\n\r\nA secured path is identified by its path and either an identificative tag or a list of branches when there is no tag.\r\n\r\nPlease modify the list of branches of the secured path you are about to create, or modify the equivalent secured path already created.");
    dictionary.Add(CommonTypesLocalization.Name.PathAlreadyExistsBranchesUpdate, "Unable to update the secured path. There is another secured path (without tag) applied to the same list of branches.\r\n\r\nA secured path is identified by its path and either an identificative tag or a list of branches when there is no tag.\r\n\r\nPlease modify the list of branches of the secured path you are about to change, or modify the equivalent secured path.");
    // Same three-paragraph layout as the branch-based variants above, but about a repeated tag. It
    // carries no slot.
    dictionary.Add(CommonTypesLocalization.Name.PathAlreadyExistsTagCreate, "Unable to create the secured path. There is another secured path with the same tag.\r\n\r\nA secured path is identified by its path and either an identificative tag or a list of branches when there is no tag.\r\n\r\nPlease use a different tag name for the secured path you are about to create.");
    dictionary.Add(CommonTypesLocalization.Name.PathAlreadyExistsTagUpdate, "Unable to update the secured path. There is another secured path with the same tag.\r\n\r\nA secured path is identified by its path and either an identificative tag or a list of branches when there is no tag.\r\n\r\nPlease use a different tag name for the secured path you are about to change.");
    // {0} names the xlinked repository after a colon and is followed by a period.
    dictionary.Add(CommonTypesLocalization.Name.PathNotInRep, "The secured path can\'t be created. The path is under an xlink. Use the path permissions dialog of the xlinked repository: {0}.");
    // The spec forms in parentheses, including '--branches=list_of_branches', are literal text.
    // {0} is the only slot.
    dictionary.Add(CommonTypesLocalization.Name.PathSpecMultipleMatches, "Specified secured path: {0} matches with several secured path instances. Please provide a full secured path spec ( \'path#tag\' or \'path\' with \'--branches=list_of_branches\' argument ).\r\n   ");
    dictionary.Add(CommonTypesLocalization.Name.ProblemLoadingExtension, "There was a problem loading an extension.");
    dictionary.Add(CommonTypesLocalization.Name.PrunedMergeLocalChgsCannotBeApplied, "The merge cannot be done because some local changes cannot be processed. Most likely, you don�t have the proper permissions to make changes in some of the paths involved. Check the server log for more information.");
    dictionary.Add(CommonTypesLocalization.Name.PrunedDiffNotAllowed, "You don\'t have permissions to see all the differences. The current operations needs to see them all in order to continue. Please, review your path permissions and try again.");
    dictionary.Add(CommonTypesLocalization.Name.PrunedDiffLocalChgsCannotBeApplied, "The diff with local changes cannot be calculated because some local changes cannot be processed. Most likely, you don�t have the proper permissions to make changes in some of the paths involved. Check the server log for more information.");
    dictionary.Add(CommonTypesLocalization.Name.PrunedTreeNotAllowed, "You don\'t have permissions to read the whole content inside the path \'{0}\' in the cs:{1}. The current operations needs to read the whole tree in order to continue. Please, review your path permissions and try again.");
    dictionary.Add(CommonTypesLocalization.Name.PurgeCanOnlyBeExecutedByItsOwner, "Only the author can execute the purge.");
    dictionary.Add(CommonTypesLocalization.Name.PurgeCanOnlyBeDeletedByItsOwner, "Only the author or the server administrator can delete the purge.");
    // "--nodata" and the command in parentheses are fixed text. This repository-wide entry has no
    // slot, while the branch variant on the next line adds a quoted {0}.
    dictionary.Add(CommonTypesLocalization.Name.PushAllNotAllowedWithMissingData, "Can\'t push the repository because the data of some of its revisions is missing (probably replicated with --nodata). Please hydrate the branches without data and try again (check the help of cm replicate hydrate).");
    dictionary.Add(CommonTypesLocalization.Name.PushBrNotAllowedWithMissingData, "Can\'t push \'{0}\' because the data of some of its revisions is missing (probably replicated with --nodata). Please hydrate the branch and try again (check the help of cm replicate hydrate).");
    dictionary.Add(CommonTypesLocalization.Name.ReadBlobError, "The data for revision {0} (segment {1}) cannot be read from rep {2}.");
    dictionary.Add(CommonTypesLocalization.Name.RenameModuleDifferentRep, "You can\'t rename this module to a different repository, because it was created in a server running a version older than 11.0.16.8860.");
    // The \r\n puts the "Remember…" guidance on its own line. There is no placeholder, so the
    // example module name is fixed text.
    dictionary.Add(CommonTypesLocalization.Name.RenameModuleWithoutModuleName, "You have to specify a module name to rename this module, because it was created in a server running a version older than 11.0.16.8860.\r\nRemember it is in the form repo / module.Example: default / module2.");
    // {0} is the repository and {1} the repository server, in that order.
    dictionary.Add(CommonTypesLocalization.Name.RepAlreadyExists, "The repository {0} for repository server {1} already exists.");
    dictionary.Add(CommonTypesLocalization.Name.RepCannotBeMovedInsideItself, "The repository \'{0}\' cannot be moved inside itself \'{1}\'.");
    dictionary.Add(CommonTypesLocalization.Name.RepDoesntExist, "The repository {0} doesn\'t exist. Probably, it was deleted and you are working with out-of-date metadata in the client side.");
    dictionary.Add(CommonTypesLocalization.Name.RepDoesntHaveRootItem, "Fatal, repository does not contain a root item.");
    dictionary.Add(CommonTypesLocalization.Name.RepNeeded, "The current path is not inside a workspace. Please specify a repository using the --repository option.");
    dictionary.Add(CommonTypesLocalization.Name.RepNotFound, "The specified repository couldn\'t be found: {0}.");
    dictionary.Add(CommonTypesLocalization.Name.RepNotMatched, "No repository matched the expression: {0}.");
    dictionary.Add(CommonTypesLocalization.Name.RepdbDoesntExist, "The repository database {0} doesn\'t exist on the database backend.");
    dictionary.Add(CommonTypesLocalization.Name.RepdbIdIncorrect, "The id specified in the repository database {0} is not correct. It should be a number.");
    dictionary.Add(CommonTypesLocalization.Name.RepdbNameIncorrect, "The specified repository database {0} doesn\'t have a correct name. It should start with {1}.");
    // The replication "can't be linked" family uses numeric ids after "id:" and GUIDs after
    // "guid:". Those prefixes are literal, so callers pass bare values, and every entry ends with
    // the fixed word "Aborting."
    dictionary.Add(CommonTypesLocalization.Name.ReplicationBrCantbelinked, "The branch {0} (id:{1}) can\'t be linked. Aborting.");
    // Four slots: parent branch, branch, id and guid. ("p", "b", 5, "g") gives "The parent branch
    // p of the branch b (id:5 guid:g) can't be linked. Aborting."
    dictionary.Add(CommonTypesLocalization.Name.ReplicationBrParentCantbelinked, "The parent branch {0} of the branch {1} (id:{2} guid:{3}) can\'t be linked. Aborting.");
    dictionary.Add(CommonTypesLocalization.Name.ReplicationChangesetdoesntexist, "The specified changeset ({0}) to be used as starting point on replication doesn\'t exist. Aborting.");
    dictionary.Add(CommonTypesLocalization.Name.ReplicationCsetBranchCantbelinked, "The branch {0} of the changeset {1} (guid:{2}) can\'t be linked. Aborting.");
    dictionary.Add(CommonTypesLocalization.Name.ReplicationCsetCantbelinked, "The changeset {0} can\'t be linked. Aborting.");
    dictionary.Add(CommonTypesLocalization.Name.ReplicationCsetParentCantbelinked, "The parent changeset {0} of the changeset {1} (guid:{2}) can\'t be linked. Aborting.");
    dictionary.Add(CommonTypesLocalization.Name.ReplicationCsetRootrevCantbelinked, "The root revision {0} of the changeset {1} (guid:{2}) can\'t be linked. Aborting.");
    dictionary.Add(CommonTypesLocalization.Name.ReplicationDataCorrupted, "Replication data is corrupted and the operation can\'t be completed. Specific error: \'{0}\'.");
    dictionary.Add(CommonTypesLocalization.Name.ReplicationDataEof, "Can\'t read more data: End of file.");
    dictionary.Add(CommonTypesLocalization.Name.ReplicationDirRevCantbelinked, "The directory revision {0} can\'t be linked. Aborting.");
    dictionary.Add(CommonTypesLocalization.Name.ReplicationErrorTryingtosetupauthdatafromfileFiledoesntexist, "Error trying to set up authentication mode from file. File {0} doesn\'t exist.");
    dictionary.Add(CommonTypesLocalization.Name.ReplicationErrorTryingtosetupauthdatafromfileNodata, "Error trying to set up authentication mode from file. No data on file {0}.");
    dictionary.Add(CommonTypesLocalization.Name.ReplicationErrorWrongauthmode, "Wrong authentication mode specified. {0}.");
    // {0} is the line number in the translation table, placed after the word "line".
    dictionary.Add(CommonTypesLocalization.Name.ReplicationErrorWrongentryintranslationtable, "Error in translation table at line {0}.");
    dictionary.Add(CommonTypesLocalization.Name.ReplicationItemCantbelinked, "The item {0} (id:{1}) can\'t be linked. Aborting.");
    dictionary.Add(CommonTypesLocalization.Name.ReplicationLabelCantbelinked, "The label {0} (id:{1}) can\'t be linked. Aborting.");
    dictionary.Add(CommonTypesLocalization.Name.ReplicationLinkCantbelinked, "The link {0} (id:{1}) can\'t be linked. Aborting.");
    // {0} is the original branch name and {1} the new name. The label entry on the next line uses
    // the same two-slot layout.
    dictionary.Add(CommonTypesLocalization.Name.ReplicationMsgBranchRenamed, "The branch {0} already existed with a different ID, it has been created and renamed to {1}");
    dictionary.Add(CommonTypesLocalization.Name.ReplicationMsgLabelRenamed, "The label {0} already existed with a different ID, it has been created and renamed to {1}");
    dictionary.Add(CommonTypesLocalization.Name.ReplicationParentbranchdoesntexist, "The parent of branch to clone {0} ({1}) doesn\'t exist. Aborting.");
    dictionary.Add(CommonTypesLocalization.Name.ReplicationRevCsetCantbelinked, "The changeset {0} of the revision {1} (guid:{2}) can\'t be linked. Aborting.");
    dictionary.Add(CommonTypesLocalization.Name.ReplicationRevItemCantbelinked, "The item {0} of the revision {1} (guid:{2}) can\'t be linked. Aborting.");
    dictionary.Add(CommonTypesLocalization.Name.ReplicationRevParentCantbelinked, "The parent revision {0} of the revision {1} (guid:{2}) can\'t be linked. Aborting.");
    dictionary.Add(CommonTypesLocalization.Name.RepositoriesDontMatch, "The specified repositories don\'t match.");
    dictionary.Add(CommonTypesLocalization.Name.RepositoryWasntUpgradedCorrectly, "The repository {0} wasn\'t upgraded correctly, it can\'t be used until the problem is solved.");
    dictionary.Add(CommonTypesLocalization.Name.RepspecsDontMatch, "The changeset spec or path and the label spec don\'t refer to the same repository.");
    dictionary.Add(CommonTypesLocalization.Name.RequestWkNotFound, "Requested workspace cannot be found.");
    dictionary.Add(CommonTypesLocalization.Name.ResolvespecItemNotFound, "Item not found ({0}) in resolveSpec.");
    dictionary.Add(CommonTypesLocalization.Name.RestoreItemidAlreadyExists, "This item already exist on this path. It\'s not needed to restore it.");
    dictionary.Add(CommonTypesLocalization.Name.RestoreItemnameAlreadyExists, "Another item has this name on this path. A new name must be selected.");
    dictionary.Add(CommonTypesLocalization.Name.RevIsNotANumber, "Specified revision is not a number: {0}.");
    dictionary.Add(CommonTypesLocalization.Name.RevNoCreated, "A new revision couldn\'t be created. {0}.");
    dictionary.Add(CommonTypesLocalization.Name.RevNotCreatedForCopy, "Couldn\'t create a new revision for copy operation.");
    dictionary.Add(CommonTypesLocalization.Name.RevNotFoundInRep, "Revision {0} not found in repository {1}.");
    dictionary.Add(CommonTypesLocalization.Name.RevisionCantBeFound, "Can\'t find revision {0}.");
    // Four slots: revision, changeset, then two quoted paths. ("r", 9, "/a", "/b") gives "The
    // revision r is loaded twice on changeset 9, at '/a' and '/b'…".
    dictionary.Add(CommonTypesLocalization.Name.RevisionLoadedTwiceOnTree, "The revision {0} is loaded twice on changeset {1}, at \'{2}\' and \'{3}\'. Please contact with support.");
    dictionary.Add(CommonTypesLocalization.Name.RevisionNotCo, "The revision {0} is not checked out.");
    dictionary.Add(CommonTypesLocalization.Name.RevisionToReloadNotFound, "The revision to reload was not found");
    dictionary.Add(CommonTypesLocalization.Name.ReviewerGroupMemberStatusUpdateNotSupported, "The server {0} doesn\'t support changing the review status for users who are not in the reviewer list. Please add yourself to the reviewer list, or upgrade the server.");
    dictionary.Add(CommonTypesLocalization.Name.RevtreeNoRevsToShow, "Can\'t show revision tree for item {0}.");
    // The slots appear in the order {1}, {2}, {0}, but arguments are bound by number. The first
    // argument therefore lands at the end: ("id", "a", "b") gives "Specified organization name 'a'
    // doesn't match the migrated organization name 'b' for Genesis Org ID 'id'."
    dictionary.Add(CommonTypesLocalization.Name.RollbackMigratedOrganizationNameMismatch, "Specified organization name \'{1}\' doesn\'t match the migrated organization name \'{2}\' for Genesis Org ID \'{0}\'.");
    dictionary.Add(CommonTypesLocalization.Name.RollbackMigratedOrganizationInvalid, "Migration of Unity organization \'{0}\' can\'t be rolled back - it wasn\'t migrated before.");
    // {0} is the number of root items found, placed after the fixed rule that the root item must
    // be unique.
    dictionary.Add(CommonTypesLocalization.Name.RootitemNumLocated, "RootItem must be unique in the repository. {0} has been located.");
    dictionary.Add(CommonTypesLocalization.Name.SaveBeforeAdd, "You need to save it before add it to Plastic.");
    // Four slots, ending in a trailing space that is part of the value. {3} is the required
    // version and {2} the current one.
    dictionary.Add(CommonTypesLocalization.Name.ScriptVersionNotValid, "The {0} version of {1} server is {2}. Please upgrade it to the {3} version. ");
    dictionary.Add(CommonTypesLocalization.Name.SecuredPathMovedCollission, "The move from \'{0}\' to \'{1}\' is not allowed because the existing user permissions are different between the source path and destination path.");
    dictionary.Add(CommonTypesLocalization.Name.SecurityAccessTokenDoesNotExist, "The access token \'{0}\' does not exist or does not belong to you.");
    dictionary.Add(CommonTypesLocalization.Name.SecurityAccessTokenExpired, "The access token \'{0}\' expired.");
    dictionary.Add(CommonTypesLocalization.Name.SecurityCantActivateUser, "You don\'t have permissions to activate user {0}. You need to be repository server administrator in order to be allowed to complete this operation.");
    dictionary.Add(CommonTypesLocalization.Name.SecurityCantArchive, "You don\'t have permissions to archive revisions. You need to be repository server administrator in order to be allowed to complete this operation.");
    dictionary.Add(CommonTypesLocalization.Name.SecurityCantCreateAccessToken, "You don\'t have permissions to create access tokens. If you believe this to be an error, please contact your server administrator.");
    dictionary.Add(CommonTypesLocalization.Name.SecurityCantDeactivateUser, "You don\'t have permissions to deactivate user {0}. You need to be repository server administrator in order to be allowed to complete this operation.");
    dictionary.Add(CommonTypesLocalization.Name.SecurityCantInheritItself, "An object can\'t inherit from its own ACL. Recursion found.");
    dictionary.Add(CommonTypesLocalization.Name.SecurityCantMergeChange, "You don\'t have permissions to perform this merge. You don\'t have read permission for certain changes in the source contributor.");
    dictionary.Add(CommonTypesLocalization.Name.SecurityCantUpdateReviewStatus, "You don\'t have permission to update the status of the review. Only a reviewer or the repository server administrator can do it.");
    dictionary.Add(CommonTypesLocalization.Name.SecurityCantRevealAccessToken, "You don\'t have permissions to reveal access tokens. If you believe this to be an error, please contact your server administrator.");
    dictionary.Add(CommonTypesLocalization.Name.SecurityCantRunExecquery, "Only administrators can execute \'execquery\'. You\'re not an administrator so you can\'t run \'execquery\'.");
    dictionary.Add(CommonTypesLocalization.Name.SecurityIdUnknown, "The user id {0} is unknown and it cannot be translated.");
    dictionary.Add(CommonTypesLocalization.Name.SecurityIncompatibleObjects, "The object you have specified cannot inherit from the parent object. They are not compatible.");
    dictionary.Add(CommonTypesLocalization.Name.SecurityInvalidPassword, "Invalid password. Review your user/password configuration.");
    dictionary.Add(CommonTypesLocalization.Name.SecurityTokenExpired, "The LDAP token expired. User: {0}.");
    dictionary.Add(CommonTypesLocalization.Name.SecurityNewParentInheritsFromChild, "The object already inherits its security from the destination object. Recursion found.");
    dictionary.Add(CommonTypesLocalization.Name.SecurityNoPermForOperation, "You don\'t have permissions for operation {0}.");
    // {0} is the permission name and {1} the path. The next entry uses the same slot order but
    // with a repository in {1}.
    dictionary.Add(CommonTypesLocalization.Name.SecurityNoPermForPathOperation, "You don\'t have {0} permission on {1}.");
    dictionary.Add(CommonTypesLocalization.Name.SecurityNoPermForRepoOperation, "You don\'t have {0} permission for repository {1}.");
    dictionary.Add(CommonTypesLocalization.Name.SecurityNoPermToCreateSuchSecuredPath, "You don\'t have permission to create the secured path {0} on the specified repository and branches.");
    dictionary.Add(CommonTypesLocalization.Name.SecurityObjectDoesntHaveAcl, "The object doesn\'t own an ACL. Try selecting its parent.");
    dictionary.Add(CommonTypesLocalization.Name.SecuritySeidIsInherited, "The SEID is inherited. It can\'t be removed in this ACL.");
    dictionary.Add(CommonTypesLocalization.Name.SecuritySeidNotInAclCantRemove, "The specified SEID was not found in the object ACL. Check whether it is inherited.");
    // {0} is quoted, and the reminder that names are case sensitive is fixed text. The group-only
    // and user-only variants below follow the same pattern.
    dictionary.Add(CommonTypesLocalization.Name.SecurityUserGroupUnknown, "Unknown user or group: \'{0}\'. Please have in mind that user/group names are case sensitive!");
    dictionary.Add(CommonTypesLocalization.Name.SecurityGroupUnknown, "Unknown group: \'{0}\'. Please have in mind that group names are case sensitive!");
    dictionary.Add(CommonTypesLocalization.Name.SecurityUserInactive, "The user {0} appears as an inactive user because his/her license has been deactivated. Please activate it and then try again.");
    dictionary.Add(CommonTypesLocalization.Name.SecurityUserUnknown, "Unknown user: \'{0}\'. Please check your current credentials. Remember that user names are case-sensitive!");
    dictionary.Add(CommonTypesLocalization.Name.SelFewInfo, "Current selector does not contain enough information to perform checkin for item {0}.");
    dictionary.Add(CommonTypesLocalization.Name.SelFewInfo2, "Current selector does not select any suitable revision for item {0}.");
    dictionary.Add(CommonTypesLocalization.Name.SelNotHaveCo, "Current selector does not provide a checkout branch for item {0}.");
    dictionary.Add(CommonTypesLocalization.Name.SelectorhandlerNoWkMatchRequest, "SelectorHandler: no workspace matches request.");
    dictionary.Add(CommonTypesLocalization.Name.SelectorhandlerNoWkidMatch, "SelectorHandler: no workspace matches the specified id: {0}.");
    dictionary.Add(CommonTypesLocalization.Name.ServerEncryptionAlreadyDefined, "The encryption for server \'{0}\' cannot be configured because it has already been configured.");
    dictionary.Add(CommonTypesLocalization.Name.ServerEncryptionNeeded, "The server \'{0}\' requires encryption, but your server is not configured with the encryption key. To configure your local server make sure you become the admin of the server (owner), try again and you will be asked to enter encryption key. Otherwise, ask your sysadmin or search \'Encrypt all data\' in the online docu.");
    // {1} appears before {0}: ("srv", "k1") gives "The encryption key 'k1' for server 'srv' cannot
    // be read." Supplying the key first would swap the two names.
    dictionary.Add(CommonTypesLocalization.Name.ServerEncryptionWrongKey, "The encryption key \'{1}\' for server \'{0}\' cannot be read. For more information check the server log.");
    dictionary.Add(CommonTypesLocalization.Name.ServiceNotInitialized, "The requested Plastic SCM operation is not yet available. Server is starting up or running upgrade operations.");
    dictionary.Add(CommonTypesLocalization.Name.SetRepositoryHashingAlgorithmNotSupportedByServer, "The server {0} doesn\'t support setting the hashing algorithm per repository. This operation requires a newer version of the Unity Version Control server.");
    dictionary.Add(CommonTypesLocalization.Name.ShellParserQuoteError, "Command arguments parse error. Check the quotes: {0}");
    dictionary.Add(CommonTypesLocalization.Name.SizelimitExceeded, "A LDAP query has exceeded the maximum allowed number of objects returned on a single search result. You must configure your LDAP server to increase this value.");
    dictionary.Add(CommonTypesLocalization.Name.SotSpecDoesNotExist, "The object {0} does not exist.");
    dictionary.Add(CommonTypesLocalization.Name.SourceSameAsDest, "The item is being moved to its current directory. Won\'t continue.");
    dictionary.Add(CommonTypesLocalization.Name.Spanish, "Spanish");
    dictionary.Add(CommonTypesLocalization.Name.SrcNotFound, "Source object not found.");
    dictionary.Add(CommonTypesLocalization.Name.SwitchSelectorErrorInvalidRule, "Invalid switch to branch/label/changeset rule specified");
    dictionary.Add(CommonTypesLocalization.Name.SyncAttributeUnparseable, "The git sync repository attribute cannot be properly parsed.");
    dictionary.Add(CommonTypesLocalization.Name.SyncMissingParentChangeset, "The parent changeset of the changeset(s) {0} has not been replicated to this repository. This changeset and its descendants cannot be synchronized. Please exclude the involved branches or replicate the missing changesets.");
    // Four slots make two "name - server" pairs, {0}-{1} and {2}-{3}, each wrapped in quotes.
    // Arguments must come in pair order.
    dictionary.Add(CommonTypesLocalization.Name.SyncReplicaDifferentSources, "Cannot replicate because the two Unity VCS repositories are in sync with git (or replicated from the originally synced repos). Only one repo can be in sync at the time. The repositories originally synchronized are \'{0} - {1}\' and \'{2} - {3}\'. Please contact support for further info.");
    dictionary.Add(CommonTypesLocalization.Name.TaskUrlNotValid, "The {0} has not been found or its version is not compatible.");
    dictionary.Add(CommonTypesLocalization.Name.TestConnectionNotAvailable, "Test connection not available. Probably the server and client configuration mode are not the same.");
    dictionary.Add(CommonTypesLocalization.Name.TooManyFailedAuthenticationAttempts, "Too many failed authentication attempts. Please try again later.");
    // {0} is the duplicated child and {1} the parent, each in literal square brackets.
    dictionary.Add(CommonTypesLocalization.Name.TreeCantAddDuplicatedName, "Can\'t add an entry with the same name. Duplicated child [{0}]. Parent [{1}]");
    dictionary.Add(CommonTypesLocalization.Name.TriggerErrorMsg, "{0}");
    dictionary.Add(CommonTypesLocalization.Name.TriggerInvalidPosition, "The specified position already exists for the type {0}-{1}.");
    dictionary.Add(CommonTypesLocalization.Name.TriggerNotExists, "The specified trigger does not exist.");
    // Three slots: the item, then two quoted paths. The word between the paths is fixed text.
    dictionary.Add(CommonTypesLocalization.Name.TryingToLockTwice, "Can\'t perform an exclusive lock of the same item ({0}) from different paths \'{1}\' y \'{2}\'.");
    // \" gives double quotes around {0}, so the error message is shown quoted inside the sentence.
    dictionary.Add(CommonTypesLocalization.Name.UnexpectedError, "There has been an unexpected error \"{0}\". For more information check the server log.");
    dictionary.Add(CommonTypesLocalization.Name.UnexpectedUnknownErrorOnServer, "An unexpected error has occurred on server. For more information check the server log.");
    // {0} sits inside the web address rather than in prose, so the argument is inserted into the
    // link exactly as given. string.Format does no URL encoding. The three entries after this one
    // embed the same address with the same slot.
    dictionary.Add(CommonTypesLocalization.Name.UnityOrgPermissionsInheritanceChangesNotAllowed, "Changes to permissions inheritance are not allowed in Unity Organizations. To manage access control in your organization, please open https://cloud.example/home/organizations/{0}/projects/default/devops/overview in your browser.");
    dictionary.Add(CommonTypesLocalization.Name.UnityOrgPermissionsOverrideNotAllowed, "Overriding permissions is not allowed in Unity Organizations. To manage access control in your organization, please open https://cloud.example/home/organizations/{0}/projects/default/devops/overview in your browser.");
    dictionary.Add(CommonTypesLocalization.Name.UnityOrgProjectRepOperationNotAllowed, "Unity Organizations require Projects to be managed in the Cloud Dashboard. Please open https://cloud.example/home/organizations/{0}/projects/default/devops/overview in your browser to continue.");
    dictionary.Add(CommonTypesLocalization.Name.UnityOrgSecurityOperationNotAllowed, "This security operation is not allowed in Unity Organizations for the target object. To manage access control in your organization, please open https://cloud.example/home/organizations/{0}/projects/default/devops/overview in your browser.");
    dictionary.Add(CommonTypesLocalization.Name.UnknownHashAlgorithmType, "Unknown hash algorithm type \'{0}\'");
    dictionary.Add(CommonTypesLocalization.Name.UpCantAddGroupToItself, "A group can\'t be added to itself.");
    // There is no placeholder. The text is fixed and says "user" even though the key mentions a
    // group.
    dictionary.Add(CommonTypesLocalization.Name.UpCantCreateNewGroupWithMembers, "Can\'t create a new user with members.");
    dictionary.Add(CommonTypesLocalization.Name.UpCorruptGroupInfo, "Group information is corrupt: \'{0}\'.");
    dictionary.Add(CommonTypesLocalization.Name.UpCorruptUserInfo, "User information is corrupt: \'{0}\'.");
    // {0} is the containing group and {1} the member. The "already contains" and "does not
    // contain" entries all share this order.
    dictionary.Add(CommonTypesLocalization.Name.UpGroupAlreadyContainsGroup, "Group \'{0}\' already contains group \'{1}\'.");
    dictionary.Add(CommonTypesLocalization.Name.UpGroupAlreadyContainsUser, "Group \'{0}\' already contains user \'{1}\'.");
    dictionary.Add(CommonTypesLocalization.Name.UpGroupAlreadyExists, "Group \'{0}\' already exists.");
    dictionary.Add(CommonTypesLocalization.Name.UpGroupDoesntContainsGroup, "Group \'{0}\' does not contain group \'{1}\'.");
    dictionary.Add(CommonTypesLocalization.Name.UpGroupDoesntContainsUser, "Group \'{0}\' does not contain user \'{1}\'.");
    dictionary.Add(CommonTypesLocalization.Name.UpGroupNotExists, "Group \'{0}\' does not exist.");
    dictionary.Add(CommonTypesLocalization.Name.UpInvalidCredentials, "Invalid credentials, username or password are not valid.");
    dictionary.Add(CommonTypesLocalization.Name.UpInvalidGroupname, "Invalid group name \'{0}\'.");
    dictionary.Add(CommonTypesLocalization.Name.UpInvalidPassword, "Invalid password.");
    dictionary.Add(CommonTypesLocalization.Name.UpInvalidUsername, "Invalid user name \'{0}\'.");
    dictionary.Add(CommonTypesLocalization.Name.UpPassword, "Password");
    dictionary.Add(CommonTypesLocalization.Name.UpUserAlreadyExists, "User \'{0}\' already exists.");
    dictionary.Add(CommonTypesLocalization.Name.UpUserNotExists, "User \'{0}\' does not exist.");
    dictionary.Add(CommonTypesLocalization.Name.UpUsername, "Username");
    // {0} is the item, followed by fixed sentences listing likely causes. This is the longer
    // counterpart of the shorter revision-info entry earlier in the table.
    dictionary.Add(CommonTypesLocalization.Name.UpdateGetRevinfo, "Could not get revision information for {0}. You may be referencing a non-existing item/branch/label. Or this element could not be labeled with chosen label, or you don\'t have read/view permission.");
    dictionary.Add(CommonTypesLocalization.Name.UpdateToLatestNotValidCurrentBranch, "Your workspace is loading a non-existing branch, changeset, label or shelveset. It is likely that somebody else deleted it. Please switch your workspace to an existing branch, changeset, label or shelveset.");
    dictionary.Add(CommonTypesLocalization.Name.UpgradeMoreOneRep, "More than one repserver used in the selector. This scenario is not supported by the workspace upgrade.");
    dictionary.Add(CommonTypesLocalization.Name.UpgradeRunManualUpdate, "Workspace Upgrade: root directory can\'t be found in provious data. Workspace will appear as private items. Run a manual update.");
    dictionary.Add(CommonTypesLocalization.Name.UpgradeServerForNewCodeReviewError, "The server {0} doesn\'t support the new code review system. Please upgrade the server to version 8.0.16.3691 or higher.");
    dictionary.Add(CommonTypesLocalization.Name.UpgradeServerTo1101610042ForMergeRequestError, "The server {0} doesn\'t support merge requests. Please upgrade the server to version 11.0.16.10042 or higher.");
    dictionary.Add(CommonTypesLocalization.Name.UpgradeServerTo110168321ForNewCodeReviewError, "The server {0} doesn\'t support the new code review system. Please upgrade the server to version 11.0.16.8321 or higher.");
    dictionary.Add(CommonTypesLocalization.Name.UpgradeServerTo110168767ForNewCodeReviewError, "The server {0} doesn\'t support the new code review system. Please upgrade the server to version 11.0.16.8767 or higher.");
    dictionary.Add(CommonTypesLocalization.Name.UserAlreadyActivated, "The user {0} has been already activated.");
    dictionary.Add(CommonTypesLocalization.Name.UserAlreadyDeactivated, "The user {0} has been already deactivated.");
    dictionary.Add(CommonTypesLocalization.Name.UserLimitExceeded, "The maximum number of user for this edition has been exceeded.");
    dictionary.Add(CommonTypesLocalization.Name.UserPassProviderConfigMissing, "User / password has not been configured. Please run the configuration wizard to set them up.");
    dictionary.Add(CommonTypesLocalization.Name.UsersCannotObtained, "System users cannot be obtained.");
    dictionary.Add(CommonTypesLocalization.Name.UsersExceeded, "The maximum number of licensed users has been exceeded.");
    // No slot. The two connection entries for the same name near the end carry a quoted {0}, and
    // the metadata one adds two ids.
    dictionary.Add(CommonTypesLocalization.Name.BelbenexConnectionDoesntExist, "BELBENEX connection doesn\'t exist.");
    dictionary.Add(CommonTypesLocalization.Name.VcsConnectionCannotBeRetrieved, "Cannot get the information of the VCS connection {0}.");
    dictionary.Add(CommonTypesLocalization.Name.VcsConnectionNotFound, "The VCS connection {0} doesn\'t exist.");
    dictionary.Add(CommonTypesLocalization.Name.VcsConnectionTokenCannotBeDecrypted, "The token of the VCS connection {0} cannot be decrypted.");
    dictionary.Add(CommonTypesLocalization.Name.VcsConnectionTokenNotAvailable, "The VCS connection {0} cannot provide a credential.");
    dictionary.Add(CommonTypesLocalization.Name.VcsRepositoryInUnityOrgMustBeUnderProject, "Repositories must be created under a project in Unity Organizations.");
    dictionary.Add(CommonTypesLocalization.Name.ViewUnknown, "Unknown view type {0}");
    dictionary.Add(CommonTypesLocalization.Name.WithoutMergeInfo, "DirectoryChanges haven\'t got the additional information for merge.");
    // Two slots, {0} and {1}, with {1} in parentheses. The next entry uses three: workspace, user
    // and machine.
    dictionary.Add(CommonTypesLocalization.Name.WkAlreadyExists, "The workspace {0} ({1}) already exists.");
    dictionary.Add(CommonTypesLocalization.Name.WkAlreadyExistsForUser, "The workspace {0} of user {1} on machine {2} already exists.");
    dictionary.Add(CommonTypesLocalization.Name.WkContainsOtherWk, "Workspace {0} on machine {1} contains workspace {2}.");
    // Four slots in reading order: workspace, machine, contained workspace and its user.
    dictionary.Add(CommonTypesLocalization.Name.WkContainsOtherWkOfUser, "Workspace {0} on machine {1} contains workspace {2} of user {3}.");
    dictionary.Add(CommonTypesLocalization.Name.WkDoesntExist, "The workspace {0} does not exist.");
    dictionary.Add(CommonTypesLocalization.Name.WktreeCorrupt, "The workspace metadata file ({0}) is corrupt. Please update the workspace.");
    dictionary.Add(CommonTypesLocalization.Name.WorkbenchChangedWhileUpdating, "Cannot update the workbench \'{0}\' because it kept changing while the update was in progress. Try again.");
    // {0} is the quoted workbench and {1} the reason in parentheses at the end.
    dictionary.Add(CommonTypesLocalization.Name.WorkbenchUpdateCannotMerge, "Cannot update the workbench \'{0}\' because the incoming changes cannot be merged into it ({1}).");
    dictionary.Add(CommonTypesLocalization.Name.WorkbenchUpdateCannotSolveConflicts, "Cannot update the workbench \'{0}\' because some of the conflicts between the incoming changes and the workbench changes cannot be solved automatically.");
    dictionary.Add(CommonTypesLocalization.Name.WorkbenchUpdateFoundConflicts, "Cannot update the workbench \'{0}\' because the incoming changes conflict with the workbench changes. Choose how to solve the conflicts and try again.");
    dictionary.Add(CommonTypesLocalization.Name.WorkingModeDoesNotSupportUserPasswd, "The {0} working mode does not support user and password configuration.");
    dictionary.Add(CommonTypesLocalization.Name.WorkingModeNotInicialized, "Security Working mode not initialized. Must be Name, Name+Id or LDAP.");
    dictionary.Add(CommonTypesLocalization.Name.WorkingModeNotSupported, "The {0} users configuration is not supported on this platform.");
    dictionary.Add(CommonTypesLocalization.Name.WorkspaceCheckinGateCheckFailed, "The project status has changed since it was last validated. Content cannot be published.");
    dictionary.Add(CommonTypesLocalization.Name.WorkspaceNameAlreadyInUse, "Workspace name \'{0}\' is already in use.");
    dictionary.Add(CommonTypesLocalization.Name.WorkspaceNoContentToPublish, "There is no content to publish.");
    dictionary.Add(CommonTypesLocalization.Name.WorkspaceNotProperlyLinked, "The workspace is not properly linked.");
    dictionary.Add(CommonTypesLocalization.Name.WorkspaceRepAlreadyShared, "Workspace \'{0}\' is already shared.");
    dictionary.Add(CommonTypesLocalization.Name.WorkspaceRepAlreadyLocked, "Workspace \'{0}\' is already locked by other concurrent operation.");
    dictionary.Add(CommonTypesLocalization.Name.WorkspaceShareNotFound, "Workspace \'{0}\' is not shared with user \'{1}\'.");
    dictionary.Add(CommonTypesLocalization.Name.WorkspaceBelbenexConnectionAlreadyExists, "BELBENEX connection \'{0}\' already exists.");
    dictionary.Add(CommonTypesLocalization.Name.WorkspaceBelbenexConnectionDoesntExist, "BELBENEX connection \'{0}\' does not exist.");
    // Three slots: the quoted connection name, then local and server ids after the literal "local
    // id:" and "server id:".
    dictionary.Add(CommonTypesLocalization.Name.WorkspaceBelbenexConnectionMetadataOutOfDate, "Cannot update BELBENEX connection metadata \'{0}\' because there are new changes in the server (local id:{1}, server id:{2}).");
    dictionary.Add(CommonTypesLocalization.Name.WriteBlobError, "The data for revision {0} (segment {1}) cannot be written on rep {2}.");
    // Three \r\n breaks give four lines. {0} is the file and {1} follows "cs:", both on the first
    // line.
    dictionary.Add(CommonTypesLocalization.Name.WrongParentInCheckin, "The file {0} is not in sync with the changeset you are working on (cs:{1}).\r\nMost likely you switched to a different branch but the file had local changes and therefore wasn\'t updated.\r\nUnity VCS can\'t checkin the file because it would incorrectly overwrite changes.\r\nYou can undo the changes in the file, update it, and then try to checkin again.");
    dictionary.Add(CommonTypesLocalization.Name.XmlFileCorrupt, "The file {0} contains errors and its configuration cannot be used. Please review its contents. Error: {1}");
    dictionary.Add(CommonTypesLocalization.Name.MergeDstChangesNotAllowed, "Cannot merge from source changeset {0} to destination changeset {1} in the repository {2} because there are destination changes and they are not allowed.");
    dictionary.Add(CommonTypesLocalization.Name.FindAttrNotExist, "The object type \'{0}\' is not valid on performed query.");
    // {1} appears twice and {2} is wrapped in escaped double quotes. Four arguments fill five
    // spots: value, field, query, type.
    dictionary.Add(CommonTypesLocalization.Name.FindAttrTypeWrong, "The value \'{0}\' is not valid for field \'{1}\' on query \"{2}\". The field \'{1}\' type is \'{3}\'.");
    // Same slots as the entry above, except {3} is the list of allowed values after a colon.
    dictionary.Add(CommonTypesLocalization.Name.FindAttrTypeWrongValue, "The value \'{0}\' is not valid for field \'{1}\' on query \"{2}\". The field \'{1}\' must have one of the following values : {3}");
    // This key differs from the earlier IncorrectSpec key only in letter case. C# identifiers are
    // case sensitive, so they are separate keys with separate texts, and this one has a {0} slot.
    dictionary.Add(CommonTypesLocalization.Name.Incorrectspec, "Incorrect object specification {0}");
    dictionary.Add(CommonTypesLocalization.Name.NotValidCmPath, "The specified path: {0} is not a valid server path.");
    dictionary.Add(CommonTypesLocalization.Name.FindOrderbyNotValid, "The object type {0} cannot order by {1}.");
    dictionary.Add(CommonTypesLocalization.Name.FindTypeNotExists, "The object type {0} doesn\'t exist");
    dictionary.Add(CommonTypesLocalization.Name.FindListGuidConditionIsNotAlone, "The condition of the list of guids is not compatible with any other condition. Only if this condition is alone, it will be allowed.");
    // {0} carries the parser's message after "Query error:". The next entry is the fixed fallback
    // with no slot.
    dictionary.Add(CommonTypesLocalization.Name.FindParserError, "Query error: {0}");
    dictionary.Add(CommonTypesLocalization.Name.FindParserNullError, "An error was found on the query");
    dictionary.Add(CommonTypesLocalization.Name.ErrorPackageFromNodataRepo, "Can\'t create a replication package from a repository with data replicated using the --nodata flag. Please hydrate the source repository first.");
    dictionary.Add(CommonTypesLocalization.Name.ParentCommentOutDate, "The comment you are trying to reply does not exist anymore. Please refresh your review comments.");
    // The operation-name entries from here to "upgrade" are single lowercase words with no slot.
    // Unlike the sentences above, they fit mid-sentence, for example as the argument of the "{0}
    // operation" or "{1} operation" texts.
    dictionary.Add(CommonTypesLocalization.Name.NoneOperationName, "unspecified");
    dictionary.Add(CommonTypesLocalization.Name.AddOperationName, "add");
    dictionary.Add(CommonTypesLocalization.Name.CheckinOperationName, "checkin");
    dictionary.Add(CommonTypesLocalization.Name.CheckoutOperationName, "checkout");
    dictionary.Add(CommonTypesLocalization.Name.CopyOperationName, "copy");
    dictionary.Add(CommonTypesLocalization.Name.MergeOperationName, "merge");
    dictionary.Add(CommonTypesLocalization.Name.MoveOperationName, "move");
    dictionary.Add(CommonTypesLocalization.Name.RebaseOperationName, "rebase");
    dictionary.Add(CommonTypesLocalization.Name.RevertOperationName, "revert");
    dictionary.Add(CommonTypesLocalization.Name.StatusOperationName, "status");
    dictionary.Add(CommonTypesLocalization.Name.TestOperationName, "test");
    dictionary.Add(CommonTypesLocalization.Name.UndeleteOperationName, "undelete");
    dictionary.Add(CommonTypesLocalization.Name.UndoOperationName, "undo");
    dictionary.Add(CommonTypesLocalization.Name.UpdateOperationName, "update");
    dictionary.Add(CommonTypesLocalization.Name.UpgradeOperationName, "upgrade");
    // {0} is the quoted branch. The fixed advice is to switch to another branch.
    dictionary.Add(CommonTypesLocalization.Name.BranchWithNoHead, "The branch \'{0}\' is not valid because it does not have a Head. Please switch to a different branch.");
    // {0} is the quoted branch and {1} the head value, unquoted. The fixed text says to update the
    // workspace.
    dictionary.Add(CommonTypesLocalization.Name.BranchHeadNotFound, "Branch \'{0}\' has an invalid Head {1}. Most likely it was deleted. Please update your workspace.");
    dictionary.Add(CommonTypesLocalization.Name.BackupInProgress, "The backup of the {0} database is in progress. Only read operations are allowed on it.");
    dictionary.Add(CommonTypesLocalization.Name.OrganizationReadonlyEnabled, "The organization \'{0}\' is in read-only mode. Only read operations are allowed on any of its repositories or configuration.");
    // {1} is at the very end followed by a period, so an argument that already ends with
    // punctuation produces two marks.
    dictionary.Add(CommonTypesLocalization.Name.OrganizationReadonlyEnabledUgoLimitExceeded, "The organization \'{0}\' has exceeded its maximum free available storage and is now in read-only mode. Only read operations are allowed on any of its repositories or configuration. Please contact an administrator of your organization to upgrade your subscription and continue working with Unity Version Control. More info here: {1}.");
    dictionary.Add(CommonTypesLocalization.Name.ServerReadonlyEnabled, "The server is in read-only mode. Only read operations are allowed on any of its repositories or configuration.");
    dictionary.Add(CommonTypesLocalization.Name.OrganizationMigratedError, "The organization \'{0}\' was migrated to a new server.");
    dictionary.Add(CommonTypesLocalization.Name.InvalidServerCertificateError, "The server certificate is not valid.");
    dictionary.Add(CommonTypesLocalization.Name.DeleteChangesetNotAllowedOnGitSyncRep, "Deleting a changeset is not allowed on a repository that is on sync with Git.");
    dictionary.Add(CommonTypesLocalization.Name.MoveChangesetNotAllowedOnGitSyncRep, "Moving a changeset is not allowed on a repository that is on sync with Git.");
    dictionary.Add(CommonTypesLocalization.Name.DeleteBranchAndChangesetsNotSupported, "The server {0} doesn\'t support deleting a branch and its changesets at once. Please upgrade the server or delete the changesets one by one before deleting the branch.");
    dictionary.Add(CommonTypesLocalization.Name.CloudProviderTokenRequired, "This server allows only token authentication");
    // {0} is the organization and {1} the authentication kind, both quoted.
    dictionary.Add(CommonTypesLocalization.Name.CloudProviderProviderRequired, "The organization \'{0}\' does not allow to login with \'{1}\' authentication");
    // The slots are in the reverse order of the entry above: {0} is the authentication kind and
    // {1} the organization.
    dictionary.Add(CommonTypesLocalization.Name.CloudProviderMissingProvider, "Could not find a provider to renew \'{0}\' authentication for organization \'{1}\'");
    dictionary.Add(CommonTypesLocalization.Name.CloudProviderInvalidTokenVersionDetected, "Detected an invalid token version to try to connect to organization \'{0}\'");
    dictionary.Add(CommonTypesLocalization.Name.FetchAllDeletedRevisionsError, "Can\'t fetch the repository because some changeset was deleted while the fetch was in progress. Please try again.");
    dictionary.Add(CommonTypesLocalization.Name.FetchBrDeletedRevisionsError, "Can\'t fetch the branch \'{0}\' because some of its changesets was deleted while the fetch was in progress. Please try again.");
    dictionary.Add(CommonTypesLocalization.Name.MoveChangesetZeroNotAllowed, "Cannot move changeset zero.");
    // This entry takes a version string and the next takes a numeric id. Both use one quoted slot,
    // so the only difference is what the caller passes.
    dictionary.Add(CommonTypesLocalization.Name.UnknownReplicationPackageVersionString, "Unknown replication package version \'{0}\'");
    dictionary.Add(CommonTypesLocalization.Name.UnknownReplicationPackageVersionNumber, "Unknown replication package version ID \'{0}\'");
    dictionary.Add(CommonTypesLocalization.Name.CannotUpdateReviewStatus, "Only the reviewers can change the review status.");
    // The filled dictionary is returned directly and stays mutable. A caller that changes it
    // affects only its own copy, because the next call builds a new one from the literals above.
    return dictionary;
  }
}
}
