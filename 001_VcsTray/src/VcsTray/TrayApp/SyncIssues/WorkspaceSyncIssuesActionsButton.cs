/*
 * Builds a small flat drop-down button with an icon and a two-item context menu: reveal the
 * workspace in the file manager and copy its sync issues. Clicks on the items are forwarded to the
 * IWorkspaceSyncIssuesMenuOperations given at construction, which performs the actual work.
 * Dispose unhooks both click handlers and must be called by the owner, because the handlers are
 * attached in the constructor.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Interactivity;

using AppUiFramework;
using static AppUiFramework.ControlBuilder;
using AppUiFramework.Exceptions;
using AppUiFramework.Menu;
using AppUiFramework.Theme;

using PlasticGui;

using Codice.Utils;

using ImageNames = AppUiFramework.PlasticImages.Name;

namespace VcsTray.TrayApp.SyncIssues
{
    internal class WorkspaceSyncIssuesActionsButton : Panel
    {
        internal WorkspaceSyncIssuesActionsButton(IWorkspaceSyncIssuesMenuOperations menuOperations)
        {
            mMenuOperations = menuOperations;
            BuildComponents();
        }

        internal void Dispose()
        {
            mEventExceptionsCatcher.UnsetClickEvent(
                mOpenInExplorerMenuItem, OpenInExplorerMenuItem_Click);
            mEventExceptionsCatcher.UnsetClickEvent(
                mCopySyncIssuesMenuItem, CopySyncIssuesMenuItem_Click);
        }

        private void OpenInExplorerMenuItem_Click(object sender, RoutedEventArgs e)
        {
            mMenuOperations.OpenInExplorer();
        }

        private void CopySyncIssuesMenuItem_Click(object sender, RoutedEventArgs e)
        {
            mMenuOperations.CopySyncIssues();
        }

        private void BuildComponents()
        {
            // The label depends on the platform, so on macOS the item reads as a reveal in Finder;
            // the callback is the same either way.
            mOpenInExplorerMenuItem = MenuBuilder.BuildMenuItem(
                PlatformIdentifier.IsMac() ?
                    PlasticLocalization.GetString(PlasticLocalization.Name.RevealInFinderMenuAction) :
                    PlasticLocalization.GetString(PlasticLocalization.Name.RevealInExplorerMenuAction));

            mCopySyncIssuesMenuItem = MenuBuilder.BuildMenuItem(
                PlasticLocalization.GetString(PlasticLocalization.Name.CopyIssues));

            // Both handlers go through the exception catcher and are removed through it again in
            // Dispose.
            mEventExceptionsCatcher.SetClickEvent(
                mOpenInExplorerMenuItem, OpenInExplorerMenuItem_Click);
            mEventExceptionsCatcher.SetClickEvent(
                mCopySyncIssuesMenuItem, CopySyncIssuesMenuItem_Click);

            ContextMenu toolsMenu = MenuBuilder.BuildMenu(
                mOpenInExplorerMenuItem, mCopySyncIssuesMenuItem);

            Children.Add(ControlBuilder.Buttons.CreateSmallFlatDropDownButton(
                PlasticImages.GetImage(ImageNames.Settings256), toolsMenu));
        }

        internal interface IWorkspaceSyncIssuesMenuOperations
        {
            void OpenInExplorer();
            void CopySyncIssues();
        }

        MenuItem mOpenInExplorerMenuItem;
        MenuItem mCopySyncIssuesMenuItem;

        readonly IWorkspaceSyncIssuesMenuOperations mMenuOperations;
        readonly EventExceptionsCatcher mEventExceptionsCatcher = new EventExceptionsCatcher();
    }
}
