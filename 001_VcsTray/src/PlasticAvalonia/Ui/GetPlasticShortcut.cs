/*
 * Turns localized shortcut text into Avalonia KeyGesture objects for commands, main-menu actions
 * and views. Each For* member picks a resource name by operating system, and for view shortcuts
 * also by product flavor. It reads that resource's text through PlasticLocalization.GetString and
 * hands the text to TryBuildKeyGesture, which parses it with KeyGesture.Parse. Null, empty or
 * unparsable text, or a view or menu action with no table entry, gives null instead of an
 * exception, and parse failures are logged through a logger created on the first failure. Most
 * entry points are methods that work everything out again on each call. The zoom, shelves-view and
 * review gestures are static properties built once, during type initialization, before the lookup
 * tables declared after them.
 */
using System;
using System.Collections.Generic;
using System.Reflection;

using Avalonia.Input;

using Codice.LogWrapper;
using Codice.Utils;
using PlasticGui;

namespace PlasticAvalonia.Ui
{
    /// <summary>
    /// Static and holds no instances. Its only state is the lazily created logger and the readonly
    /// table fields. Callers configure nothing: they call a For* member and must be ready to get a
    /// null gesture back.
    /// </summary>
    internal static class GetPlasticShortcut
    {
        /// <summary>
        /// Reads the platform and the localized text again on every call and parses the text again,
        /// so each call returns a new KeyGesture from Parse. A caller binding it to a command must
        /// treat null as meaning the command has no shortcut.
        /// </summary>
        internal static KeyGesture ForOpen()
        {
            return TryBuildKeyGesture(GetOpenShortcutString());
        }

        internal static KeyGesture ForOpenInNewWindow()
        {
            return TryBuildKeyGesture(GetOpenInNewWindowShortcutString());
        }

        /// <summary>
        /// Each platform has its own resource, so the Windows, macOS and Linux bindings for this
        /// command can differ. Editing one resource changes the gesture on that platform only.
        /// </summary>
        internal static KeyGesture ForOpenInExplorer()
        {
            return TryBuildKeyGesture(GetOpenInExplorerShortcutString());
        }

        /// <summary>
        /// This is separate from ForMainMenuAction(MainMenuAction.New), which reads the single
        /// MainMenuNewShortcut resource with no platform variant. The same split applies to Merge,
        /// Diff, Label, Branch, History, Checkin, Checkout, Undo, Search and FindInFiles, so the
        /// two paths can return different gestures for what looks like the same action.
        /// </summary>
        internal static KeyGesture ForNew()
        {
            return TryBuildKeyGesture(GetNewShortcutString());
        }

        /// <summary>
        /// Example: if the Windows Copy resource held "Ctrl+C", Parse would return a gesture for
        /// key C with the Control modifier. Null here means the chosen text was null, empty or
        /// rejected by Parse.
        /// </summary>
        internal static KeyGesture ForCopy()
        {
            return TryBuildKeyGesture(GetCopyShortcutString());
        }

        internal static KeyGesture ForNewSyncView()
        {
            return TryBuildKeyGesture(GetNewSyncViewShortcutString());
        }

        /// <summary>
        /// Example: if a Rename resource held "F2", Parse would give key F2 with no modifiers, so a
        /// gesture does not have to carry a modifier.
        /// </summary>
        internal static KeyGesture ForRename()
        {
            return TryBuildKeyGesture(GetRenameShortcutString());
        }

        /// <summary>
        /// If the Delete resource on one platform is left empty, the command has no shortcut there
        /// and nothing is logged. TryBuildKeyGesture returns null for empty text before it ever
        /// tries to parse.
        /// </summary>
        internal static KeyGesture ForDelete()
        {
            return TryBuildKeyGesture(GetDeleteShortcutString());
        }

        internal static KeyGesture ForPermissions()
        {
            return TryBuildKeyGesture(GetPermissionsShortcutString());
        }

        /// <summary>
        /// Expand and collapse each read their own three resources. Nothing here stops both from
        /// resolving to the same gesture if the resource texts are the same.
        /// </summary>
        internal static KeyGesture ForExpandAll()
        {
            return TryBuildKeyGesture(GetExpandAllShortcutString());
        }

        internal static KeyGesture ForCollapseAll()
        {
            return TryBuildKeyGesture(GetCollapseAllShortcutString());
        }

        internal static KeyGesture ForMerge()
        {
            return TryBuildKeyGesture(GetMergeShortcutString());
        }

        internal static KeyGesture ForDiff()
        {
            return TryBuildKeyGesture(GetDiffShortcutString());
        }

        internal static KeyGesture ForApplyLabel()
        {
            return TryBuildKeyGesture(GetApplyLabelShortcutString());
        }

        /// <summary>
        /// Example: text of "Ctrl+A" parses to key A with the Control modifier. The gesture is only
        /// as correct as the resource text for the current platform.
        /// </summary>
        internal static KeyGesture ForSelectAll()
        {
            return TryBuildKeyGesture(GetSelectAllShortcutString());
        }

        internal static KeyGesture ForSwitch()
        {
            return TryBuildKeyGesture(GetSwitchShortcutString());
        }

        internal static KeyGesture ForGoToLine()
        {
            return TryBuildKeyGesture(GetGoToLineShortcutString());
        }

        internal static KeyGesture ForBranch()
        {
            return TryBuildKeyGesture(GetBranchShortcutString());
        }

        /// <summary>
        /// Find, Search (ForSearch) and Find in files (ForFindInFiles) each read their own family
        /// of resources. Changing one does not affect the others.
        /// </summary>
        internal static KeyGesture ForFind()
        {
            return TryBuildKeyGesture(GetFindShortcutString());
        }

        internal static KeyGesture ForReplace()
        {
            return TryBuildKeyGesture(GetReplaceShortcutString());
        }

        internal static KeyGesture ForLabel()
        {
            return TryBuildKeyGesture(GetLabelShortcutString());
        }

        /// <summary>
        /// GetSaveShortcutString is internal, unlike the other getters, so other code can read the
        /// raw Save text. This method returns the parsed form of that same text, or null where that
        /// text is empty or unparsable.
        /// </summary>
        internal static KeyGesture ForSave()
        {
            return TryBuildKeyGesture(GetSaveShortcutString());
        }

        internal static KeyGesture ForAnnotate()
        {
            return TryBuildKeyGesture(GetAnnotateShortcutString());
        }

        internal static KeyGesture ForHistory()
        {
            return TryBuildKeyGesture(GetHistoryShortcutString());
        }

        public static KeyGesture ForCheckin()
        {
            return TryBuildKeyGesture(GetCheckinShortcutString());
        }

        public static KeyGesture ForCheckout()
        {
            return TryBuildKeyGesture(GetCheckoutShortcutString());
        }

        public static KeyGesture ForUndo()
        {
            return TryBuildKeyGesture(GetUndoShortcutString());
        }

        /// <summary>
        /// Example: a Redo text of "Ctrl+Shift+Z" would parse to key Z with both Control and Shift.
        /// That gesture is distinct from a plain "Ctrl+Z" Undo gesture, because the modifiers are
        /// part of the gesture.
        /// </summary>
        internal static KeyGesture ForRedo()
        {
            return TryBuildKeyGesture(GetRedoShortcutString());
        }

        public static KeyGesture ForCut()
        {
            return TryBuildKeyGesture(GetCutShortcutString());
        }

        public static KeyGesture ForPaste()
        {
            return TryBuildKeyGesture(GetPasteShortcutString());
        }

        public static KeyGesture ForBinType()
        {
            return TryBuildKeyGesture(GetBinTypeShortcutString());
        }

        public static KeyGesture ForTxtType()
        {
            return TryBuildKeyGesture(GetTxtTypeShortcutString());
        }

        public static KeyGesture ForNewFile()
        {
            return TryBuildKeyGesture(GetNewFileShortcutString());
        }

        public static KeyGesture ForNewDirectory()
        {
            return TryBuildKeyGesture(GetNewDirectoryShortcutString());
        }

        public static KeyGesture ForAdd()
        {
            return TryBuildKeyGesture(GetAddShortcutString());
        }

        public static KeyGesture ForAddRecursive()
        {
            return TryBuildKeyGesture(GetAddRecursiveShortcutString());
        }

        public static KeyGesture ForSearch()
        {
            return TryBuildKeyGesture(GetSearchShortcutString());
        }

        public static KeyGesture ForFindInFiles()
        {
            return TryBuildKeyGesture(GetFindInFilesShortcutString());
        }

        public static KeyGesture ForRefresh()
        {
            return TryBuildKeyGesture(GetRefreshShortcutString());
        }

        /// <summary>
        /// The four move-branch gestures and ForClearBranchLayout each read their own three
        /// platform resources. Each resolves on its own, so one bad text only nulls that one
        /// command.
        /// </summary>
        internal static KeyGesture ForMoveBranchUp()
        {
            return TryBuildKeyGesture(GetMoveBranchUpShortcutString());
        }

        internal static KeyGesture ForMoveBranchDown()
        {
            return TryBuildKeyGesture(GetMoveBranchDownShortcutString());
        }

        internal static KeyGesture ForMoveBranchTop()
        {
            return TryBuildKeyGesture(GetMoveBranchTopShortcutString());
        }

        internal static KeyGesture ForMoveBranchBottom()
        {
            return TryBuildKeyGesture(GetMoveBranchBottomShortcutString());
        }

        internal static KeyGesture ForClearBranchLayout()
        {
            return TryBuildKeyGesture(GetClearBranchLayoutShortcutString());
        }

        internal static KeyGesture ForHideUnhide()
        {
            return TryBuildKeyGesture(GetHideUnhideShortcutString());
        }

        /// <summary>
        /// Lookup has two steps: GetShowViewShortcutsDictionary chooses one of six static tables
        /// from the current platform and the flavor, and the view type then selects a resource name
        /// in that table. Example: on Windows, with a flavor whose IsPlastic() is true, MergeView
        /// resolves to ShowMergeViewShortcutWindows, whose text is then parsed.
        /// </summary>
        public static KeyGesture ForShowView(ViewType viewType, PlasticFlavor flavor)
        {
            // The table is chosen again on every call. Calling with a different flavor in the same
            // process is therefore fine, and the shared tables are only read, never changed.
            Dictionary<ViewType, PlasticLocalization.Name> shortcutsDictionary =
                GetShowViewShortcutsDictionary(flavor);

            // A view with no entry returns null before any parse or log. Example:
            // BranchExplorerView with a flavor whose IsPlastic() is false finds no entry, because
            // none of the Gluon tables lists it.
            if (!shortcutsDictionary.TryGetValue(viewType, out PlasticLocalization.Name shortcut))
                return null;

            // An entry that is present still goes through TryBuildKeyGesture, so empty or
            // malformed resource text also ends up as null.
            return TryBuildKeyGesture(PlasticLocalization.GetString(shortcut));
        }

        /// <summary>
        /// The result does not depend on platform or flavor: one table, one resource per action.
        /// Only the nineteen actions listed in mMainMenuActionShortcuts can get a gesture; any
        /// other MainMenuAction returns null without logging.
        /// </summary>
        public static KeyGesture ForMainMenuAction(MainMenuAction action)
        {
            if (!mMainMenuActionShortcuts.TryGetValue(action, out PlasticLocalization.Name shortcut))
                return null;

            return TryBuildKeyGesture(PlasticLocalization.GetString(shortcut));
        }

        /// <summary>
        /// Uses the two-way getter, where macOS has its own resource and Windows and Linux share
        /// one.
        /// </summary>
        public static KeyGesture ForAppMenuPreferences()
        {
            return TryBuildKeyGesture(GetAppMenuShortcutString());
        }

        /// <summary>
        /// Every For* member that reaches a resource text funnels through here. It is internal, so
        /// other classes in the assembly can parse their own strings with the same rule of null
        /// plus a log entry on failure.
        /// </summary>
        internal static KeyGesture TryBuildKeyGesture(string shortcut)
        {
            // Null or empty text is treated as "no shortcut" and returns null without logging, so
            // a resource left blank on purpose adds no log entries.
            if (string.IsNullOrEmpty(shortcut))
                return null;

            // KeyGesture.Parse throws on text it cannot read, such as an unknown key name.
            // Catching every exception stops a bad resource from breaking the menu or view that
            // asked for the gesture. For the static properties, it also stops the failure from
            // breaking the class's type initialization.
            try
            {
                return KeyGesture.Parse(shortcut);
            }
            catch (Exception ex)
            {
                // The failure is logged before returning null so an unparsable resource can be
                // traced later. The caller only sees null and cannot tell it apart from empty
                // text.
                LogException(shortcut, ex);
                return null;
            }
        }

        /// <summary>
        /// Returns the unparsed text, so its result has not been checked: it may be empty, or text
        /// that KeyGesture.Parse would reject.
        /// </summary>
        internal static string GetSaveShortcutString()
        {
            // Windows is tested before macOS, and any platform that is neither falls through to
            // the Linux resource. Every three-way getter in this class uses this order.
            if (PlatformIdentifier.IsWindows())
                return PlasticLocalization.GetString(PlasticLocalization.Name.SaveShortcutWindows);

            if (PlatformIdentifier.IsMac())
                return PlasticLocalization.GetString(PlasticLocalization.Name.SaveShortcutOSX);

            // There is no check for Linux itself: any platform not identified as Windows or macOS
            // gets this text.
            return PlasticLocalization.GetString(PlasticLocalization.Name.SaveShortcutLinux);
        }

        /// <summary>
        /// Its macOS resource name ends in MacOS where most others end in OSX. Either spelling is
        /// read only inside the IsMac branch, so the naming does not change which branch runs.
        /// </summary>
        static string GetOpenShortcutString()
        {
            if (PlatformIdentifier.IsWindows())
                return PlasticLocalization.GetString(PlasticLocalization.Name.OpenShortcutWindows);

            if (PlatformIdentifier.IsMac())
                return PlasticLocalization.GetString(PlasticLocalization.Name.OpenShortcutMacOS);

            return PlasticLocalization.GetString(PlasticLocalization.Name.OpenShortcutLinux);
        }

        static string GetOpenInNewWindowShortcutString()
        {
            if (PlatformIdentifier.IsWindows())
                return PlasticLocalization.GetString(PlasticLocalization.Name.OpenInNewWindowShortcutWindows);

            if (PlatformIdentifier.IsMac())
                return PlasticLocalization.GetString(PlasticLocalization.Name.OpenInNewWindowShortcutOSX);

            return PlasticLocalization.GetString(PlasticLocalization.Name.OpenInNewWindowShortcutLinux);
        }

        static string GetOpenInExplorerShortcutString()
        {
            if (PlatformIdentifier.IsWindows())
                return PlasticLocalization.GetString(PlasticLocalization.Name.OpenInExplorerShortcutWindows);

            if (PlatformIdentifier.IsMac())
                return PlasticLocalization.GetString(PlasticLocalization.Name.OpenInExplorerShortcutOSX);

            return PlasticLocalization.GetString(PlasticLocalization.Name.OpenInExplorerShortcutLinux);
        }

        static string GetNewShortcutString()
        {
            if (PlatformIdentifier.IsWindows())
                return PlasticLocalization.GetString(PlasticLocalization.Name.NewShortcutWindows);

            if (PlatformIdentifier.IsMac())
                return PlasticLocalization.GetString(PlasticLocalization.Name.NewShortcutOSX);

            return PlasticLocalization.GetString(PlasticLocalization.Name.NewShortcutLinux);
        }

        static string GetCopyShortcutString()
        {
            if (PlatformIdentifier.IsWindows())
                return PlasticLocalization.GetString(PlasticLocalization.Name.CopyShortcutWindows);

            if (PlatformIdentifier.IsMac())
                return PlasticLocalization.GetString(PlasticLocalization.Name.CopyShortcutOSX);

            return PlasticLocalization.GetString(PlasticLocalization.Name.CopyShortcutLinux);
        }

        static string GetNewSyncViewShortcutString()
        {
            if (PlatformIdentifier.IsWindows())
                return PlasticLocalization.GetString(PlasticLocalization.Name.NewSyncViewShortcutWindows);

            if (PlatformIdentifier.IsMac())
                return PlasticLocalization.GetString(PlasticLocalization.Name.NewSyncViewShortcutOSX);

            return PlasticLocalization.GetString(PlasticLocalization.Name.NewSyncViewShortcutLinux);
        }

        static string GetRenameShortcutString()
        {
            if (PlatformIdentifier.IsWindows())
                return PlasticLocalization.GetString(PlasticLocalization.Name.RenameShortcutWindows);

            if (PlatformIdentifier.IsMac())
                return PlasticLocalization.GetString(PlasticLocalization.Name.RenameShortcutOSX);

            return PlasticLocalization.GetString(PlasticLocalization.Name.RenameShortcutLinux);
        }

        static string GetDeleteShortcutString()
        {
            if (PlatformIdentifier.IsWindows())
                return PlasticLocalization.GetString(PlasticLocalization.Name.DeleteShortcutWindows);

            if (PlatformIdentifier.IsMac())
                return PlasticLocalization.GetString(PlasticLocalization.Name.DeleteShortcutOSX);

            return PlasticLocalization.GetString(PlasticLocalization.Name.DeleteShortcutLinux);
        }

        static string GetPermissionsShortcutString()
        {
            if (PlatformIdentifier.IsWindows())
                return PlasticLocalization.GetString(PlasticLocalization.Name.PermissionsShortcutWindows);

            if (PlatformIdentifier.IsMac())
                return PlasticLocalization.GetString(PlasticLocalization.Name.PermissionsShortcutOSX);

            return PlasticLocalization.GetString(PlasticLocalization.Name.PermissionsShortcutLinux);
        }

        static string GetExpandAllShortcutString()
        {
            if (PlatformIdentifier.IsWindows())
                return PlasticLocalization.GetString(PlasticLocalization.Name.ExpandAllShortcutWindows);

            if (PlatformIdentifier.IsMac())
                return PlasticLocalization.GetString(PlasticLocalization.Name.ExpandAllShortcutOSX);

            return PlasticLocalization.GetString(PlasticLocalization.Name.ExpandAllShortcutLinux);
        }

        static string GetCollapseAllShortcutString()
        {
            if (PlatformIdentifier.IsWindows())
                return PlasticLocalization.GetString(PlasticLocalization.Name.CollapseAllShortcutWindows);

            if (PlatformIdentifier.IsMac())
                return PlasticLocalization.GetString(PlasticLocalization.Name.CollapseAllShortcutOSX);

            return PlasticLocalization.GetString(PlasticLocalization.Name.CollapseAllShortcutLinux);
        }

        static string GetMergeShortcutString()
        {
            if (PlatformIdentifier.IsWindows())
                return PlasticLocalization.GetString(PlasticLocalization.Name.MergeShortcutWindows);

            if (PlatformIdentifier.IsMac())
                return PlasticLocalization.GetString(PlasticLocalization.Name.MergeShortcutOSX);

            return PlasticLocalization.GetString(PlasticLocalization.Name.MergeShortcutLinux);
        }

        static string GetDiffShortcutString()
        {
            if (PlatformIdentifier.IsWindows())
                return PlasticLocalization.GetString(PlasticLocalization.Name.DiffShortcutWindows);

            if (PlatformIdentifier.IsMac())
                return PlasticLocalization.GetString(PlasticLocalization.Name.DiffShortcutOSX);

            return PlasticLocalization.GetString(PlasticLocalization.Name.DiffShortcutLinux);
        }

        static string GetApplyLabelShortcutString()
        {
            if (PlatformIdentifier.IsWindows())
                return PlasticLocalization.GetString(PlasticLocalization.Name.ApplyLabelShortcutWindows);

            if (PlatformIdentifier.IsMac())
                return PlasticLocalization.GetString(PlasticLocalization.Name.ApplyLabelShortcutOSX);

            return PlasticLocalization.GetString(PlasticLocalization.Name.ApplyLabelShortcutLinux);
        }

        static string GetSelectAllShortcutString()
        {
            if (PlatformIdentifier.IsWindows())
                return PlasticLocalization.GetString(PlasticLocalization.Name.SelectAllShortcutWindows);

            if (PlatformIdentifier.IsMac())
                return PlasticLocalization.GetString(PlasticLocalization.Name.SelectAllShortcutOSX);

            return PlasticLocalization.GetString(PlasticLocalization.Name.SelectAllShortcutLinux);
        }

        static string GetSwitchShortcutString()
        {
            if (PlatformIdentifier.IsWindows())
                return PlasticLocalization.GetString(PlasticLocalization.Name.SwitchShortcutWindows);

            if (PlatformIdentifier.IsMac())
                return PlasticLocalization.GetString(PlasticLocalization.Name.SwitchShortcutOSX);

            return PlasticLocalization.GetString(PlasticLocalization.Name.SwitchShortcutLinux);
        }

        static string GetGoToLineShortcutString()
        {
            if (PlatformIdentifier.IsWindows())
                return PlasticLocalization.GetString(PlasticLocalization.Name.GoToLineShortcutWindows);

            if (PlatformIdentifier.IsMac())
                return PlasticLocalization.GetString(PlasticLocalization.Name.GoToLineShortcutOSX);

            return PlasticLocalization.GetString(PlasticLocalization.Name.GoToLineShortcutLinux);
        }

        static string GetBranchShortcutString()
        {
            if (PlatformIdentifier.IsWindows())
                return PlasticLocalization.GetString(PlasticLocalization.Name.BranchShortcutWindows);

            if (PlatformIdentifier.IsMac())
                return PlasticLocalization.GetString(PlasticLocalization.Name.BranchShortcutOSX);

            return PlasticLocalization.GetString(PlasticLocalization.Name.BranchShortcutLinux);
        }

        static string GetFindShortcutString()
        {
            if (PlatformIdentifier.IsWindows())
                return PlasticLocalization.GetString(PlasticLocalization.Name.FindShortcutWindows);

            if (PlatformIdentifier.IsMac())
                return PlasticLocalization.GetString(PlasticLocalization.Name.FindShortcutOSX);

            return PlasticLocalization.GetString(PlasticLocalization.Name.FindShortcutLinux);
        }

        static string GetReplaceShortcutString()
        {
            if (PlatformIdentifier.IsWindows())
                return PlasticLocalization.GetString(PlasticLocalization.Name.ReplaceShortcutWindows);

            if (PlatformIdentifier.IsMac())
                return PlasticLocalization.GetString(PlasticLocalization.Name.ReplaceShortcutOSX);

            return PlasticLocalization.GetString(PlasticLocalization.Name.ReplaceShortcutLinux);
        }

        static string GetLabelShortcutString()
        {
            if (PlatformIdentifier.IsWindows())
                return PlasticLocalization.GetString(PlasticLocalization.Name.LabelShortcutWindows);

            if (PlatformIdentifier.IsMac())
                return PlasticLocalization.GetString(PlasticLocalization.Name.LabelShortcutOSX);

            return PlasticLocalization.GetString(PlasticLocalization.Name.LabelShortcutLinux);
        }

        static string GetAnnotateShortcutString()
        {
            if (PlatformIdentifier.IsWindows())
                return PlasticLocalization.GetString(PlasticLocalization.Name.AnnotateShortcutWindows);

            if (PlatformIdentifier.IsMac())
                return PlasticLocalization.GetString(PlasticLocalization.Name.AnnotateShortcutOSX);

            return PlasticLocalization.GetString(PlasticLocalization.Name.AnnotateShortcutLinux);
        }

        static string GetHistoryShortcutString()
        {
            if (PlatformIdentifier.IsWindows())
                return PlasticLocalization.GetString(PlasticLocalization.Name.HistoryShortcutWindows);

            if (PlatformIdentifier.IsMac())
                return PlasticLocalization.GetString(PlasticLocalization.Name.HistoryShortcutOSX);

            return PlasticLocalization.GetString(PlasticLocalization.Name.HistoryShortcutLinux);
        }

        static string GetCheckinShortcutString()
        {
            if (PlatformIdentifier.IsWindows())
                return PlasticLocalization.GetString(PlasticLocalization.Name.CheckinShortcutWindows);

            if (PlatformIdentifier.IsMac())
                return PlasticLocalization.GetString(PlasticLocalization.Name.CheckinShortcutOSX);

            return PlasticLocalization.GetString(PlasticLocalization.Name.CheckinShortcutLinux);
        }

        static string GetCheckoutShortcutString()
        {
            if (PlatformIdentifier.IsWindows())
                return PlasticLocalization.GetString(PlasticLocalization.Name.CheckoutShortcutWindows);

            if (PlatformIdentifier.IsMac())
                return PlasticLocalization.GetString(PlasticLocalization.Name.CheckoutShortcutOSX);

            return PlasticLocalization.GetString(PlasticLocalization.Name.CheckoutShortcutLinux);
        }

        static string GetUndoShortcutString()
        {
            if (PlatformIdentifier.IsWindows())
                return PlasticLocalization.GetString(PlasticLocalization.Name.UndoShortcutWindows);

            if (PlatformIdentifier.IsMac())
                return PlasticLocalization.GetString(PlasticLocalization.Name.UndoShortcutOSX);

            return PlasticLocalization.GetString(PlasticLocalization.Name.UndoShortcutLinux);
        }

        static string GetRedoShortcutString()
        {
            if (PlatformIdentifier.IsWindows())
                return PlasticLocalization.GetString(PlasticLocalization.Name.RedoShortcutWindows);

            if (PlatformIdentifier.IsMac())
                return PlasticLocalization.GetString(PlasticLocalization.Name.RedoShortcutOSX);

            return PlasticLocalization.GetString(PlasticLocalization.Name.RedoShortcutLinux);
        }

        static string GetCutShortcutString()
        {
            if (PlatformIdentifier.IsWindows())
                return PlasticLocalization.GetString(PlasticLocalization.Name.CutShortcutWindows);

            if (PlatformIdentifier.IsMac())
                return PlasticLocalization.GetString(PlasticLocalization.Name.CutShortcutOSX);

            return PlasticLocalization.GetString(PlasticLocalization.Name.CutShortcutLinux);
        }

        static string GetPasteShortcutString()
        {
            if (PlatformIdentifier.IsWindows())
                return PlasticLocalization.GetString(PlasticLocalization.Name.PasteShortcutWindows);

            if (PlatformIdentifier.IsMac())
                return PlasticLocalization.GetString(PlasticLocalization.Name.PasteShortcutOSX);

            return PlasticLocalization.GetString(PlasticLocalization.Name.PasteShortcutLinux);
        }

        static string GetBinTypeShortcutString()
        {
            if (PlatformIdentifier.IsWindows())
                return PlasticLocalization.GetString(PlasticLocalization.Name.BinTypeShortcutWindows);

            if (PlatformIdentifier.IsMac())
                return PlasticLocalization.GetString(PlasticLocalization.Name.BinTypeShortcutOSX);

            return PlasticLocalization.GetString(PlasticLocalization.Name.BinTypeShortcutLinux);
        }

        static string GetTxtTypeShortcutString()
        {
            if (PlatformIdentifier.IsWindows())
                return PlasticLocalization.GetString(PlasticLocalization.Name.TxtTypeShortcutWindows);

            if (PlatformIdentifier.IsMac())
                return PlasticLocalization.GetString(PlasticLocalization.Name.TxtTypeShortcutOSX);

            return PlasticLocalization.GetString(PlasticLocalization.Name.TxtTypeShortcutLinux);
        }

        static string GetNewFileShortcutString()
        {
            if (PlatformIdentifier.IsWindows())
                return PlasticLocalization.GetString(PlasticLocalization.Name.NewFileShortcutWindows);

            if (PlatformIdentifier.IsMac())
                return PlasticLocalization.GetString(PlasticLocalization.Name.NewFileShortcutOSX);

            return PlasticLocalization.GetString(PlasticLocalization.Name.NewFileShortcutLinux);
        }

        static string GetNewDirectoryShortcutString()
        {
            if (PlatformIdentifier.IsWindows())
                return PlasticLocalization.GetString(PlasticLocalization.Name.NewDirectoryShortcutWindows);

            if (PlatformIdentifier.IsMac())
                return PlasticLocalization.GetString(PlasticLocalization.Name.NewDirectoryShortcutOSX);

            return PlasticLocalization.GetString(PlasticLocalization.Name.NewDirectoryShortcutLinux);
        }

        static string GetAddShortcutString()
        {
            if (PlatformIdentifier.IsWindows())
                return PlasticLocalization.GetString(PlasticLocalization.Name.AddShortcutWindows);

            if (PlatformIdentifier.IsMac())
                return PlasticLocalization.GetString(PlasticLocalization.Name.AddShortcutOSX);

            return PlasticLocalization.GetString(PlasticLocalization.Name.AddShortcutLinux);
        }

        static string GetAddRecursiveShortcutString()
        {
            if (PlatformIdentifier.IsWindows())
                return PlasticLocalization.GetString(PlasticLocalization.Name.AddRecursiveShortcutWindows);

            if (PlatformIdentifier.IsMac())
                return PlasticLocalization.GetString(PlasticLocalization.Name.AddRecursiveShortcutOSX);

            return PlasticLocalization.GetString(PlasticLocalization.Name.AddRecursiveShortcutLinux);
        }

        static string GetSearchShortcutString()
        {
            if (PlatformIdentifier.IsWindows())
                return PlasticLocalization.GetString(PlasticLocalization.Name.SearchShortcutWindows);

            if (PlatformIdentifier.IsMac())
                return PlasticLocalization.GetString(PlasticLocalization.Name.SearchShortcutOSX);

            return PlasticLocalization.GetString(PlasticLocalization.Name.SearchShortcutLinux);
        }

        static string GetFindInFilesShortcutString()
        {
            if (PlatformIdentifier.IsWindows())
                return PlasticLocalization.GetString(PlasticLocalization.Name.FindInFilesShortcutWindows);

            if (PlatformIdentifier.IsMac())
                return PlasticLocalization.GetString(PlasticLocalization.Name.FindInFilesShortcutOSX);

            return PlasticLocalization.GetString(PlasticLocalization.Name.FindInFilesShortcutLinux);
        }

        static string GetRefreshShortcutString()
        {
            if (PlatformIdentifier.IsWindows())
                return PlasticLocalization.GetString(PlasticLocalization.Name.RefreshShortcutWindows);

            if (PlatformIdentifier.IsMac())
                return PlasticLocalization.GetString(PlasticLocalization.Name.RefreshShortcutOSX);

            return PlasticLocalization.GetString(PlasticLocalization.Name.RefreshShortcutLinux);
        }

        static string GetMoveBranchUpShortcutString()
        {
            if (PlatformIdentifier.IsWindows())
                return PlasticLocalization.GetString(PlasticLocalization.Name.MoveBranchUpShortcutWindows);

            if (PlatformIdentifier.IsMac())
                return PlasticLocalization.GetString(PlasticLocalization.Name.MoveBranchUpShortcutOSX);

            return PlasticLocalization.GetString(PlasticLocalization.Name.MoveBranchUpShortcutLinux);
        }

        static string GetMoveBranchDownShortcutString()
        {
            if (PlatformIdentifier.IsWindows())
                return PlasticLocalization.GetString(PlasticLocalization.Name.MoveBranchDownShortcutWindows);

            if (PlatformIdentifier.IsMac())
                return PlasticLocalization.GetString(PlasticLocalization.Name.MoveBranchDownShortcutOSX);

            return PlasticLocalization.GetString(PlasticLocalization.Name.MoveBranchDownShortcutLinux);
        }

        static string GetMoveBranchTopShortcutString()
        {
            if (PlatformIdentifier.IsWindows())
                return PlasticLocalization.GetString(PlasticLocalization.Name.MoveBranchTopShortcutWindows);

            if (PlatformIdentifier.IsMac())
                return PlasticLocalization.GetString(PlasticLocalization.Name.MoveBranchTopShortcutOSX);

            return PlasticLocalization.GetString(PlasticLocalization.Name.MoveBranchTopShortcutLinux);
        }

        static string GetMoveBranchBottomShortcutString()
        {
            if (PlatformIdentifier.IsWindows())
                return PlasticLocalization.GetString(PlasticLocalization.Name.MoveBranchBottomShortcutWindows);

            if (PlatformIdentifier.IsMac())
                return PlasticLocalization.GetString(PlasticLocalization.Name.MoveBranchBottomShortcutOSX);

            return PlasticLocalization.GetString(PlasticLocalization.Name.MoveBranchBottomShortcutLinux);
        }

        static string GetClearBranchLayoutShortcutString()
        {
            if (PlatformIdentifier.IsWindows())
                return PlasticLocalization.GetString(PlasticLocalization.Name.ClearBranchLayoutShortcutWindows);

            if (PlatformIdentifier.IsMac())
                return PlasticLocalization.GetString(PlasticLocalization.Name.ClearBranchLayoutShortcutOSX);

            return PlasticLocalization.GetString(PlasticLocalization.Name.ClearBranchLayoutShortcutLinux);
        }

        /// <summary>
        /// Two-way split with only a macOS test, so Windows and Linux share the
        /// AppMenuPreferenceShortcutLinuxWindows resource.
        /// </summary>
        static string GetAppMenuShortcutString()
        {
            if (PlatformIdentifier.IsMac())
                return PlasticLocalization.GetString(PlasticLocalization.Name.AppMenuPreferenceShortcutOSX);

            return PlasticLocalization.GetString(PlasticLocalization.Name.AppMenuPreferenceShortcutLinuxWindows);
        }

        /// <summary>
        /// Read only by the ForZoomIn initializer, so its platform test runs once, during type
        /// initialization, instead of on each request.
        /// </summary>
        static string GetZoomInShortcutString()
        {
            if (PlatformIdentifier.IsMac())
                return PlasticLocalization.GetString(PlasticLocalization.Name.ZoomInMacOSShortcut);

            return PlasticLocalization.GetString(PlasticLocalization.Name.ZoomInShortcut);
        }

        /// <summary>
        /// Feeds ForZoomInNumPad. It keeps separate macOS and non-macOS resources from the main
        /// zoom-in getter, so the two zoom-in properties can hold different gestures.
        /// </summary>
        static string GetZoomInNumPadShortcutString()
        {
            if (PlatformIdentifier.IsMac())
                return PlasticLocalization.GetString(PlasticLocalization.Name.ZoomInNumPadMacOSShortcut);

            return PlasticLocalization.GetString(PlasticLocalization.Name.ZoomInNumPadShortcut);
        }

        static string GetZoomOutShortcutString()
        {
            if (PlatformIdentifier.IsMac())
                return PlasticLocalization.GetString(PlasticLocalization.Name.ZoomOutMacOSShortcut);

            return PlasticLocalization.GetString(PlasticLocalization.Name.ZoomOutShortcut);
        }

        /// <summary>
        /// Like the other zoom getters, it only splits macOS from everything else, and its text is
        /// parsed only once.
        /// </summary>
        static string GetZoomResetShortcutString()
        {
            if (PlatformIdentifier.IsMac())
                return PlasticLocalization.GetString(PlasticLocalization.Name.ZoomResetMacOSShortcut);

            return PlasticLocalization.GetString(PlasticLocalization.Name.ZoomResetShortcut);
        }

        static string GetZoomResetNumPadShortcutString()
        {
            if (PlatformIdentifier.IsMac())
                return PlasticLocalization.GetString(PlasticLocalization.Name.ZoomResetNumPadMacOSShortcut);

            return PlasticLocalization.GetString(PlasticLocalization.Name.ZoomResetNumPadShortcut);
        }

        /// <summary>
        /// Two-way getter that feeds ForToggleShelvesView, so its result is also fixed when the
        /// class initializes.
        /// </summary>
        static string GetToggleShelvesViewShortcutString()
        {
            if (PlatformIdentifier.IsMac())
                return PlasticLocalization.GetString(PlasticLocalization.Name.ToggleShelvesViewMacOSShortcut);

            return PlasticLocalization.GetString(PlasticLocalization.Name.ToggleShelvesViewShortcut);
        }

        /// <summary>
        /// Its result is also built only once, for ForReviewConversation, yet this getter keeps the
        /// full Windows, macOS and Linux split used by the per-call methods.
        /// </summary>
        static string GetReviewConversationShortcutString()
        {
            if (PlatformIdentifier.IsWindows())
                return PlasticLocalization.GetString(PlasticLocalization.Name.ReviewConversationShortcutWindows);

            if (PlatformIdentifier.IsMac())
                return PlasticLocalization.GetString(PlasticLocalization.Name.ReviewConversationShortcutOSX);

            return PlasticLocalization.GetString(PlasticLocalization.Name.ReviewConversationShortcutLinux);
        }

        static string GetReviewChangesShortcutString()
        {
            if (PlatformIdentifier.IsWindows())
                return PlasticLocalization.GetString(PlasticLocalization.Name.ReviewChangesShortcutWindows);

            if (PlatformIdentifier.IsMac())
                return PlasticLocalization.GetString(PlasticLocalization.Name.ReviewChangesShortcutOSX);

            return PlasticLocalization.GetString(PlasticLocalization.Name.ReviewChangesShortcutLinux);
        }

        /// <summary>
        /// Two-way getter: macOS gets HideUnhideShortcutMacOS, and Windows and Linux both get
        /// HideUnhideShortcutOtherPlatforms.
        /// </summary>
        static string GetHideUnhideShortcutString()
        {
            if (PlatformIdentifier.IsMac())
                return PlasticLocalization.GetString(PlasticLocalization.Name.HideUnhideShortcutMacOS);

            return PlasticLocalization.GetString(PlasticLocalization.Name.HideUnhideShortcutOtherPlatforms);
        }

        /// <summary>
        /// Picks one of the six view tables by platform first and flavor second. The tables are
        /// static readonly fields, already initialized by the time any method call can reach this.
        /// </summary>
        static Dictionary<ViewType, PlasticLocalization.Name> GetShowViewShortcutsDictionary(PlasticFlavor flavor)
        {
            // IsPlastic() decides between a table of eleven views and a Gluon table of six. Any
            // flavor for which it returns false gets the Gluon table.
            if (PlatformIdentifier.IsWindows())
                return flavor.IsPlastic() ? mPlasticViewTypeShortcutsWindows : mGluonViewTypeShortcutsWindows;

            if (PlatformIdentifier.IsMac())
                return flavor.IsPlastic() ? mPlasticViewTypeShortcutsMacOS : mGluonViewTypeShortcutsMacOS;

            return flavor.IsPlastic() ? mPlasticViewTypeShortcutsLinux : mGluonViewTypeShortcutsLinux;
        }

        /// <summary>
        /// Writes one error entry and one debug entry for each failed parse. Failures are not
        /// counted or removed as duplicates, so a bad shortcut requested repeatedly is logged each
        /// time.
        /// </summary>
        static void LogException(string shortcut, Exception ex)
        {
            // The logger is created on the first failure and then reused. If no shortcut ever
            // fails to parse, LogManager is never called.
            if (mLog == null)
            {
                // GetCurrentMethod returns this LogException method, so DeclaringType is this
                // class and the logger is named after it.
                mLog = LogManager.GetLogger(
                    MethodBase.GetCurrentMethod().DeclaringType.Name);
            }

            // The error entry carries the rejected text and the exception message. The stack trace
            // goes only to the debug level.
            mLog.ErrorFormat("Unrecognized shortcut {0} ({1})", shortcut, ex.Message);
            mLog.Debug(ex.StackTrace);
        }

        /// <summary>
        /// Stays null until LogException assigns it. It has no initializer, so it needs none of the
        /// later static fields.
        /// </summary>
        static ILog mLog;

        /// <summary>
        /// These initializers run once, in the order they appear, during type initialization, and
        /// the gestures are then shared by every caller. The dictionaries declared below are still
        /// null at this point. A new property initializer that called ForShowView or
        /// ForMainMenuAction would throw, and the class would fail to initialize.
        /// </summary>
        public static KeyGesture ForZoomIn { get; } =
            TryBuildKeyGesture(GetZoomInShortcutString());
        /// <summary>
        /// Parsed separately from ForZoomIn, so if one of the two texts is bad, only that property
        /// becomes null.
        /// </summary>
        public static KeyGesture ForZoomInNumPad { get; } =
            TryBuildKeyGesture(GetZoomInNumPadShortcutString());
        public static KeyGesture ForZoomOut { get; } =
            TryBuildKeyGesture(GetZoomOutShortcutString());
        public static KeyGesture ForZoomReset { get; } =
            TryBuildKeyGesture(GetZoomResetShortcutString());
        public static KeyGesture ForZoomResetNumPad { get; } =
            TryBuildKeyGesture(GetZoomResetNumPadShortcutString());
        /// <summary>
        /// Fixed at initialization like the zoom gestures, so later platform or resource changes do
        /// not affect it.
        /// </summary>
        public static KeyGesture ForToggleShelvesView { get; } =
            TryBuildKeyGesture(GetToggleShelvesViewShortcutString());
        public static KeyGesture ForReviewConversation { get; } =
            TryBuildKeyGesture(GetReviewConversationShortcutString());
        public static KeyGesture ForReviewChanges { get; } =
            TryBuildKeyGesture(GetReviewChangesShortcutString());

        /// <summary>
        /// Maps main-menu actions to resource names that have no platform variant. Because this
        /// table is initialized after the static properties above, only code that runs after type
        /// initialization, such as ForMainMenuAction, may read it.
        /// </summary>
        static readonly Dictionary<MainMenuAction, PlasticLocalization.Name> mMainMenuActionShortcuts =
            new Dictionary<MainMenuAction, PlasticLocalization.Name>
            {
                { MainMenuAction.Refresh, PlasticLocalization.Name.RefreshShortcutOSX },
                { MainMenuAction.New, PlasticLocalization.Name.MainMenuNewShortcut },
                { MainMenuAction.Open, PlasticLocalization.Name.MainMenuOpenShortcut },
                { MainMenuAction.OwnerPermissions, PlasticLocalization.Name.MainMenuOwnerPermissionsShortcut },
                { MainMenuAction.Status, PlasticLocalization.Name.MainMenuStatusShortcut },
                { MainMenuAction.Checkin, PlasticLocalization.Name.MainMenuCheckinShortcut },
                { MainMenuAction.Undo, PlasticLocalization.Name.MainMenuUndoShortcut },
                { MainMenuAction.Checkout, PlasticLocalization.Name.MainMenuCheckoutShortcut },
                { MainMenuAction.History, PlasticLocalization.Name.MainMenuHistoryShortcut },
                { MainMenuAction.Diff, PlasticLocalization.Name.MainMenuDiffShortcut },
                { MainMenuAction.Merge, PlasticLocalization.Name.MainMenuMergeShortcut },
                { MainMenuAction.Label, PlasticLocalization.Name.MainMenuLabelShortcut },
                { MainMenuAction.Branch, PlasticLocalization.Name.MainMenuBranchShortcut },
                { MainMenuAction.Blame, PlasticLocalization.Name.MainMenuBlameShortcut },
                { MainMenuAction.Edit, PlasticLocalization.Name.MainMenuEditShortcut },
                { MainMenuAction.Search, PlasticLocalization.Name.MainMenuSearchShortcut },
                { MainMenuAction.FindInFiles, PlasticLocalization.Name.MainMenuFindInFilesShortcut },
                { MainMenuAction.CloseTab, PlasticLocalization.Name.MainMenuCloseTabShortcut },
                { MainMenuAction.CloseWindow, PlasticLocalization.Name.MainMenuCloseWindowShortcut }
            };

        /// <summary>
        /// Eleven views for the Plastic flavor on Windows. The macOS and Linux Plastic tables list
        /// the same eleven keys, so a view added here must also be added there, or ForShowView
        /// returns null on those platforms.
        /// </summary>
        static readonly Dictionary<ViewType, PlasticLocalization.Name> mPlasticViewTypeShortcutsWindows =
            new Dictionary<ViewType, PlasticLocalization.Name>
            {
                { ViewType.BranchExplorerView, PlasticLocalization.Name.ShowBranchExplorerShortcutWindows },
                { ViewType.IncomingChangesView, PlasticLocalization.Name.ShowIncomingChangesShortcutWindows },
                { ViewType.LocksView, PlasticLocalization.Name.ShowLocksShortcutWindows },
                { ViewType.PendingChangesView, PlasticLocalization.Name.ShowPendingChangesShortcutWindows },
                { ViewType.RevisionHistoryView, PlasticLocalization.Name.ShowRevisionHistoryShortcutWindows },
                { ViewType.SmartView, PlasticLocalization.Name.ShowSmartViewShortcutWindows },
                { ViewType.BranchesView, PlasticLocalization.Name.ShowBranchesShortcutWindows },
                { ViewType.MergeView, PlasticLocalization.Name.ShowMergeViewShortcutWindows },
                { ViewType.LabelsView, PlasticLocalization.Name.ShowLabelsViewShortcutWindows },
                { ViewType.SearchView, PlasticLocalization.Name.ShowSearchViewShortcutWindows },
                { ViewType.FindInFilesView, PlasticLocalization.Name.ShowFindInFilesShortcutWindows },
            };

        /// <summary>
        /// Six views for the Gluon flavor on Windows. PendingChangesView, SearchView and
        /// FindInFilesView also appear in the Plastic tables but map to Gluon-specific resources,
        /// so the same ViewType can yield a different gesture depending on flavor.
        /// </summary>
        static readonly Dictionary<ViewType, PlasticLocalization.Name> mGluonViewTypeShortcutsWindows =
            new Dictionary<ViewType, PlasticLocalization.Name>
            {
                { ViewType.GluonWorkspaceExplorerView, PlasticLocalization.Name.ShowGluonWorkspaceExplorerShortcutWindows },
                { ViewType.GluonOutgoingChangesView, PlasticLocalization.Name.ShowGluonOutgoingChangesShortcutWindows },
                { ViewType.GluonIncomingChangesView, PlasticLocalization.Name.ShowGluonIncomingChangesShortcutWindows },
                { ViewType.PendingChangesView, PlasticLocalization.Name.ShowGluonPendingChangesShortcutWindows },
                { ViewType.SearchView, PlasticLocalization.Name.ShowGluonSearchViewShortcutWindows },
                { ViewType.FindInFilesView, PlasticLocalization.Name.ShowGluonFindInFilesShortcutWindows },
            };

        /// <summary>
        /// macOS counterpart of the Plastic Windows table, with the same eleven keys and
        /// OSX-suffixed resources, chosen when IsMac() is true and the flavor is Plastic.
        /// </summary>
        static readonly Dictionary<ViewType, PlasticLocalization.Name> mPlasticViewTypeShortcutsMacOS =
            new Dictionary<ViewType, PlasticLocalization.Name>
            {
                { ViewType.BranchExplorerView, PlasticLocalization.Name.ShowBranchExplorerShortcutOSX },
                { ViewType.IncomingChangesView, PlasticLocalization.Name.ShowIncomingChangesShortcutOSX },
                { ViewType.LocksView, PlasticLocalization.Name.ShowLocksShortcutOSX },
                { ViewType.PendingChangesView, PlasticLocalization.Name.ShowPendingChangesShortcutOSX },
                { ViewType.RevisionHistoryView, PlasticLocalization.Name.ShowRevisionHistoryShortcutOSX },
                { ViewType.SmartView, PlasticLocalization.Name.ShowSmartViewShortcutOSX },
                { ViewType.BranchesView, PlasticLocalization.Name.ShowBranchesShortcutOSX },
                { ViewType.MergeView, PlasticLocalization.Name.ShowMergeViewShortcutOSX },
                { ViewType.LabelsView, PlasticLocalization.Name.ShowLabelsViewShortcutOSX },
                { ViewType.SearchView, PlasticLocalization.Name.ShowSearchViewShortcutOSX },
                { ViewType.FindInFilesView, PlasticLocalization.Name.ShowFindInFilesShortcutOSX },
            };

        /// <summary>
        /// macOS counterpart of the Gluon Windows table, used when IsMac() is true and IsPlastic()
        /// is false, with the same six keys.
        /// </summary>
        static readonly Dictionary<ViewType, PlasticLocalization.Name> mGluonViewTypeShortcutsMacOS =
            new Dictionary<ViewType, PlasticLocalization.Name>
            {
                { ViewType.GluonWorkspaceExplorerView, PlasticLocalization.Name.ShowGluonWorkspaceExplorerShortcutOSX },
                { ViewType.GluonOutgoingChangesView, PlasticLocalization.Name.ShowGluonOutgoingChangesShortcutOSX },
                { ViewType.GluonIncomingChangesView, PlasticLocalization.Name.ShowGluonIncomingChangesShortcutOSX },
                { ViewType.PendingChangesView, PlasticLocalization.Name.ShowGluonPendingChangesShortcutOSX },
                { ViewType.SearchView, PlasticLocalization.Name.ShowGluonSearchViewShortcutOSX },
                { ViewType.FindInFilesView, PlasticLocalization.Name.ShowGluonFindInFilesShortcutOSX },
            };

        /// <summary>
        /// Plastic table used for any platform that is neither Windows nor macOS, not only Linux,
        /// because GetShowViewShortcutsDictionary falls through to it.
        /// </summary>
        static readonly Dictionary<ViewType, PlasticLocalization.Name> mPlasticViewTypeShortcutsLinux =
            new Dictionary<ViewType, PlasticLocalization.Name>
            {
                { ViewType.BranchExplorerView, PlasticLocalization.Name.ShowBranchExplorerShortcutLinux },
                { ViewType.IncomingChangesView, PlasticLocalization.Name.ShowIncomingChangesShortcutLinux },
                { ViewType.LocksView, PlasticLocalization.Name.ShowLocksShortcutLinux },
                { ViewType.PendingChangesView, PlasticLocalization.Name.ShowPendingChangesShortcutLinux },
                { ViewType.RevisionHistoryView, PlasticLocalization.Name.ShowRevisionHistoryShortcutLinux },
                { ViewType.SmartView, PlasticLocalization.Name.ShowSmartViewShortcutLinux },
                { ViewType.BranchesView, PlasticLocalization.Name.ShowBranchesShortcutLinux },
                { ViewType.MergeView, PlasticLocalization.Name.ShowMergeViewShortcutLinux },
                { ViewType.LabelsView, PlasticLocalization.Name.ShowLabelsViewShortcutLinux },
                { ViewType.SearchView, PlasticLocalization.Name.ShowSearchViewShortcutLinux },
                { ViewType.FindInFilesView, PlasticLocalization.Name.ShowFindInFilesShortcutLinux },
            };

        /// <summary>
        /// Gluon table for the fallthrough platform case. It must keep the same six keys as the
        /// other Gluon tables for a view's shortcut to exist on every platform.
        /// </summary>
        static readonly Dictionary<ViewType, PlasticLocalization.Name> mGluonViewTypeShortcutsLinux =
            new Dictionary<ViewType, PlasticLocalization.Name>
            {
                { ViewType.GluonWorkspaceExplorerView, PlasticLocalization.Name.ShowGluonWorkspaceExplorerShortcutLinux },
                { ViewType.GluonOutgoingChangesView, PlasticLocalization.Name.ShowGluonOutgoingChangesShortcutLinux },
                { ViewType.GluonIncomingChangesView, PlasticLocalization.Name.ShowGluonIncomingChangesShortcutLinux },
                { ViewType.PendingChangesView, PlasticLocalization.Name.ShowGluonPendingChangesShortcutLinux },
                { ViewType.SearchView, PlasticLocalization.Name.ShowGluonSearchViewShortcutLinux },
                { ViewType.FindInFilesView, PlasticLocalization.Name.ShowGluonFindInFilesShortcutLinux },
            };
    }
}
