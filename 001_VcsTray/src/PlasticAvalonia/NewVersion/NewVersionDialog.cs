/*
 * The constructor builds a message and a hidden Update button, then asks the updater for a new
 * version that is already known. If one is known it is shown at once. Otherwise the message shows
 * a refreshing status, CheckNow runs on a worker thread, and once it ends the result is read again
 * and shown back on the UI thread. Clicking Update starts the download through the notification
 * logic and closes the dialog.
 */
using System.Threading.Tasks;

using Avalonia;
using Avalonia.Controls;
using Avalonia.Threading;

using Codice.Client.Common.WebApi.Responses;

using AppUiFramework;

using PlasticGui;
using PlasticGui.NewVersion;

namespace PlasticAvalonia.NewVersion
{
    /// <summary>
    /// Tells whether a newer version is out and offers to update to it. Opened with no version
    /// known yet, it checks first.
    /// </summary>
    public class NewVersionDialog : Window
    {
        public NewVersionDialog(
            Window owner,
            NewVersionNotificationLogic newVersionNotificationLogic,
            NewVersionUpdater.INewVersionUpdater newVersionUpdater)
        {
            mNewVersionNotificationLogic = newVersionNotificationLogic;
            mNewVersionUpdater = newVersionUpdater;

            Title = PlasticLocalization.GetString(PlasticLocalization.Name.CheckForUpdatesMenuItem);
            SizeToContent = SizeToContent.WidthAndHeight;
            CanResize = false;
            WindowStartupLocation = WindowStartupLocation.CenterScreen;

            // This must run before any call to ShowVersion, which writes to mMessage and
            // mUpdateButton.
            BuildComponents();

            NewVersionResponse newVersion = mNewVersionUpdater.GetNewVersion();
            if (newVersion != null)
            {
                ShowVersion(newVersion);
                return;
            }

            mMessage.Text = PlasticLocalization.GetString(PlasticLocalization.Name.RefreshingStatus);
            // ContinueWith runs whether CheckNow succeeds or throws, and its continuation may run
            // off the UI thread, so the update is posted to the dispatcher. If the updater still
            // has no version, the dialog reports this one as the newest.
            Task.Run(mNewVersionUpdater.CheckNow).ContinueWith(_ => Dispatcher.UIThread.Post(
                () => ShowVersion(mNewVersionUpdater.GetNewVersion())));
        }

        void ShowVersion(NewVersionResponse newVersion)
        {
            // Null reaches here only after the background check, when the updater still holds no
            // newer version, so the Update button stays hidden.
            if (newVersion == null)
            {
                mMessage.Text = "This is the newest version: " + GetAboutDialogData.PlasticSCMVersion();
                return;
            }

            mMessage.Text = string.Format(
                "Version {0} ({1}) is available; this is {2}.",
                newVersion.Version, newVersion.ReleaseName, GetAboutDialogData.PlasticSCMVersion());
            mUpdateButton.IsVisible = true;
        }

        void BuildComponents()
        {
            mMessage = ControlBuilder.TextBlocks.CreateMultilineTextBlock(string.Empty);
            mMessage.MaxWidth = MESSAGE_WIDTH;

            mUpdateButton = ControlBuilder.Buttons.CreatePrimaryButton(
                PlasticLocalization.GetString(PlasticLocalization.Name.InstallVersionMenuItem));
            // The button stays hidden until ShowVersion has a version to offer, so Update cannot
            // be pressed without one.
            mUpdateButton.IsVisible = false;
            mUpdateButton.Click += (sender, args) =>
            {
                mNewVersionNotificationLogic.DownloadNewVersion();
                Close();
            };

            Button closeButton = ControlBuilder.Buttons.CreateButton(
                PlasticLocalization.GetString(PlasticLocalization.Name.CloseButton));
            closeButton.IsCancel = true;
            closeButton.Click += (sender, args) => Close();

            Panel content = EntriesPacker.CreateVPanel(
                mMessage,
                EntriesPacker.CreateRightAlignedButtonsPanel(mUpdateButton, closeButton));
            content.Margin = new Thickness(MARGIN);

            Content = content;
        }

        TextBlock mMessage;
        Button mUpdateButton;

        readonly NewVersionNotificationLogic mNewVersionNotificationLogic;
        readonly NewVersionUpdater.INewVersionUpdater mNewVersionUpdater;

        const double MESSAGE_WIDTH = 400;
        const double MARGIN = 20;
    }
}
