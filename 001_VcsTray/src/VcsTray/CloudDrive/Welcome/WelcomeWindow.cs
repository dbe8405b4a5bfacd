/*
 * Hosts the Cloud Drive welcome flow in one fixed-size window whose content panel shows one step
 * panel at a time. The window implements the notify interfaces of every step panel and of OAuth
 * sign-in, and each callback switches to the next panel through ReplacePanel. The cloud server
 * chosen by sign-in or workspace creation is kept in mCloudServer until the path step calls
 * IStartCloudDrive, after which the window closes. Closing disposes every step panel that was
 * created.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;

using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;

using Codice.Client.Common;
using Codice.Client.Common.Authentication;
using Codice.Client.Common.Threading;
using Codice.Client.Common.WebApi;
using Codice.CM.Common;

using PlasticGui;
using AppUiFramework;
using AppUiFramework.Theme;
using static AppUiFramework.ControlBuilder;
using AppUiFramework.Exceptions;

using PlasticAvalonia.Home.Repositories.Accounts.CreateAccount;

using VcsTray.CloudDrive.Welcome.Operations;
using OAuthSignIn = VcsTray.CloudDrive.Welcome.Operations.OAuthSignIn;
using VcsTray;
using VcsTray.TrayApp;

namespace VcsTray.CloudDrive.Welcome
{
    /// <summary>
    /// The sign-in panel is built once and reused; the other step panels are created on demand and
    /// kept in fields so Dispose can release them.
    /// </summary>
    internal class WelcomeWindow : Window,
        OAuthSignInButton.INotify,
        CreateUGOSubscriptionPanel.INotify,
        CreateNonConnectedWorkspacePanel.INotify,
        SelectOrganizationPanel.INotify,
        SelectCloudDrivePathPanel.INotify,
        OAuthSignIn.INotify
    {
        /// <summary>
        /// BuildComponents assigns mContentPanel and mSignInPanel through out parameters because
        /// readonly fields can only be assigned in the constructor.
        /// </summary>
        internal WelcomeWindow(
            VcsTrayArguments args,
            PlasticWebRestApi restApi,
            CmConnection cmConnection,
            string configFilePath,
            AppTrayIcon appTrayIcon,
            IStartCloudDrive startCloudDrive)
        {
            mArgs = args;
            mRestApi = restApi;
            mCmConnection = cmConnection;
            mConfigFilePath = configFilePath;
            mAppTrayIcon = appTrayIcon;
            mStartCloudDrive = startCloudDrive;

            InitializeWindow();

            BuildComponents(
                out mContentPanel,
                out mSignInPanel);
        }

        /// <summary>
        /// The provider, proxy and credential arguments are not used here; the waiting panel starts
        /// the sign-in itself.
        /// </summary>
        void OAuthSignInButton.INotify.SignInWithProvider(
            Control previousView,
            AuthProvider provider,
            string proxy,
            IGetCredentialsFromState getCredentialsFromState)
        {
            SwitchToWaitingSignInPanel();

            // SwitchToWaitingSignInPanel has just created the panel if needed, so the
            // null-conditional call only guards a null field.
            mWaitingSignInPanel?.SignInForWorkspaces();
        }

        void OAuthSignInButton.INotify.SignInWithEmail(
            Control previousView, string server, string proxy)
        {
        }

        void CreateUGOSubscriptionPanel.INotify.GoBackToSignInPanel()
        {
            SwitchToSignInPanel(null);
        }

        void CreateUGOSubscriptionPanel.INotify.ContinueToCreateWorkspace(
            string user, string organization)
        {
            SwitchToCreateWorkspacePanel(user, organization, null);
        }

        void CreateNonConnectedWorkspacePanel.INotify.GoBackToSignInPanel()
        {
            SwitchToSignInPanel(null);
        }

        void CreateNonConnectedWorkspacePanel.INotify.GoBackToSelectOrganizationPanel(
            string user, List<string> organizations, string selectedOrganization)
        {
            SwitchToSelectOrganizationPanel(user, organizations, selectedOrganization);
        }

        /// <summary>
        /// Stores the server before switching, because StartCloudDrive reads mCloudServer later.
        /// </summary>
        void CreateNonConnectedWorkspacePanel.INotify.ContinueToSelectCloudDrivePath(
            string cloudServer)
        {
            mCloudServer = cloudServer;

            SwitchToSelectCloudDrivePathPanel();
        }

        void SelectOrganizationPanel.INotify.GoBackToSignInPanel()
        {
            SwitchToSignInPanel(null);
        }

        void SelectOrganizationPanel.INotify.ContinueToCreateWorkspace(
            string user, string selectedOrganization, List<string> organizations)
        {
            SwitchToCreateWorkspacePanel(user, selectedOrganization, organizations);
        }

        /// <summary>
        /// As an async void handler, it catches every exception itself, since there is no caller to
        /// observe a failed task. The window is hidden while Cloud Drive starts and closed only
        /// once the start completes.
        /// </summary>
        async void SelectCloudDrivePathPanel.INotify.StartCloudDrive(string cloudDrivePath)
        {
            try
            {
                Hide();

                await mStartCloudDrive.WithInfoAsync(
                    mArgs, mCloudServer, mConfigFilePath, cloudDrivePath, mAppTrayIcon);

                Close();
            }
            catch (Exception ex)
            {
                ExceptionsHandler.HandleException(ex);
            }
        }

        void SelectCloudDrivePathPanel.INotify.Cancel()
        {
            Close();
        }

        /// <summary>
        /// Each OAuth callback calls Activate first to bring the window forward before changing its
        /// content.
        /// </summary>
        void OAuthSignIn.INotify.CreateUGOSubscriptionNeeded(
            string user, string accessToken, string authAccessToken)
        {
            Activate();
            SwitchToCreateUGOSubscriptionPanel(user, accessToken, authAccessToken);
        }

        void OAuthSignIn.INotify.CreateWorkspaceNeeded(
            string user, string organization)
        {
            Activate();
            SwitchToCreateWorkspacePanel(user, organization, null);
        }

        void OAuthSignIn.INotify.SelectOrganizationNeeded(
            string user, List<string> organizations)
        {
            Activate();
            SwitchToSelectOrganizationPanel(user, organizations, string.Empty);
        }

        /// <summary>
        /// This is the second path that sets mCloudServer; the path panel shown next relies on it.
        /// </summary>
        void OAuthSignIn.INotify.Success(
            string cloudServer)
        {
            mCloudServer = cloudServer;
            Activate();
            SwitchToSelectCloudDrivePathPanel();
        }

        void OAuthSignIn.INotify.Cancel(string errorMessage)
        {
            Activate();
            SwitchToSignInPanel(errorMessage);
        }

        /// <summary>
        /// The closing handler is attached through the exceptions catcher, which is the only path
        /// that leads to Dispose.
        /// </summary>
        void InitializeWindow()
        {
            Icon = AppUiFramework.PlasticImages.GetCloudDriveWindowIcon();
            Title = "Unity Cloud Drive";

            Width = DEFAULT_WIDTH;
            Height = DEFAULT_HEIGHT;

            Background = AppUiFramework.Theme.ThemeBrushes.GetBrush(ThemeBrushes.Name.BROWSER_PANEL_BACKGROUND);

            WindowStartupLocation = WindowStartupLocation.CenterScreen;
            CanResize = false;

            mEventExceptionsCatcher.SetClosingEvent(this, Window_Closing);
        }

        void Window_Closing(object sender, CancelEventArgs e)
        {
            Dispose();
        }

        /// <summary>
        /// Unhooks the closing event first, then disposes each panel that exists; panels never
        /// shown are still null and are skipped.
        /// </summary>
        void Dispose()
        {
            mEventExceptionsCatcher.UnsetClosingEvent(this, Window_Closing);

            if (mSignInPanel != null)
                mSignInPanel.Dispose();

            if (mWaitingSignInPanel != null)
                mWaitingSignInPanel.Dispose();

            if (mCreateUGOSubscriptionPanel != null)
                mCreateUGOSubscriptionPanel.Dispose();

            if (mCreateWorkspacePanel != null)
                mCreateWorkspacePanel.Dispose();

            if (mSelectOrganizationPanel != null)
                mSelectOrganizationPanel.Dispose();

            if (mSelectCloudDrivePathPanel != null)
                mSelectCloudDrivePathPanel.Dispose();
        }

        /// <summary>
        /// A null or empty message clears any earlier error, so returning from another step does
        /// not show a stale notification.
        /// </summary>
        void SwitchToSignInPanel(string errorMessage)
        {
            ReplacePanel(mContentPanel, mSignInPanel);

            if (string.IsNullOrEmpty(errorMessage))
                mSignInPanel.CleanErrorNotification();
            else
                mSignInPanel.ShowErrorNotification(errorMessage);
        }

        void SwitchToWaitingSignInPanel()
        {
            // The waiting panel is created once and reused on later sign-in attempts.
            if (mWaitingSignInPanel == null)
                mWaitingSignInPanel = new WaitingSignInPanel(this, mRestApi, mCmConnection);

            ReplacePanel(mContentPanel, mWaitingSignInPanel);
        }

        void SwitchToCreateUGOSubscriptionPanel(
            string user, string accessToken, string authAccessToken)
        {
            // The same mRestApi object is passed for both REST API parameters, and a new panel
            // replaces any earlier one each time.
            mCreateUGOSubscriptionPanel = new CreateUGOSubscriptionPanel(
                user,
                accessToken,
                authAccessToken,
                mRestApi,
                mRestApi,
                this);

            ReplacePanel(mContentPanel, mCreateUGOSubscriptionPanel);
        }

        void SwitchToCreateWorkspacePanel(
            string user, string organization, List<string> organizations)
        {
            mCreateWorkspacePanel = new CreateNonConnectedWorkspacePanel(
                user, organization, organizations, mCmConnection, this, this);

            ReplacePanel(mContentPanel, mCreateWorkspacePanel);
        }

        void SwitchToSelectOrganizationPanel(
            string user, List<string> organizations, string selectedOrganization)
        {
            mSelectOrganizationPanel = new SelectOrganizationPanel(
                user, organizations, selectedOrganization, this);

            ReplacePanel(mContentPanel, mSelectOrganizationPanel);

            // Focus is set after the panel is in the tree.
            mSelectOrganizationPanel.FocusComboBox();
        }

        void SwitchToSelectCloudDrivePathPanel()
        {
            mSelectCloudDrivePathPanel = new SelectCloudDrivePathPanel(
                this, this, GetProposedCloudDrivePath());

            ReplacePanel(mContentPanel, mSelectCloudDrivePathPanel);

            mSelectCloudDrivePathPanel.FocusEntry();
        }

        /// <summary>
        /// Clearing before adding keeps exactly one step panel in the content area; the new panel
        /// then takes focus.
        /// </summary>
        static void ReplacePanel(Panel contentPanel, Panel childPanel)
        {
            contentPanel.Children.Clear();
            contentPanel.Children.Add(childPanel);
            childPanel.Focus();
        }

        /// <summary>
        /// Proposes the "unity-drive" folder under the platform home path.
        /// </summary>
        static string GetProposedCloudDrivePath()
        {
            return Path.Combine(
                Platform.GetHomePath(),
                "unity-drive");
        }

        /// <summary>
        /// Starts with the sign-in panel already in the content panel, so the window opens on the
        /// sign-in step.
        /// </summary>
        void BuildComponents(
            out Panel contentPanel,
            out SignInPanel signInPanel)
        {
            DockPanel dockPanel = new DockPanel();

            contentPanel = new Panel() { Margin = new Thickness(20) };

            signInPanel = new SignInPanel(
                mRestApi, this);
            contentPanel.Children.Add(signInPanel);

            // The top title panel and the content panel are the only children given; the null
            // arguments leave the other slots empty.
            dockPanel.AddChildren(
                CreateTopPanel(),
                null,
                contentPanel,
                null,
                null,
                DockPanelChildrenOrder.CenterVerticalsHorizonals);

            Content = dockPanel;
        }

        static Panel CreateTopPanel()
        {
            StackPanel result = new StackPanel();

            TextBlock titleText = TextBlocks.CreateTextBlock("Welcome to Cloud Drive - Part of the Unity family");
            titleText.HorizontalAlignment = HorizontalAlignment.Center;
            TextBlocks.AddH4Class(titleText);
            titleText.Margin = new Thickness(0, 15, 0, 15);

            Panel separator = Separators.CreateHorizontalSeparator();

            result.Children.Add(titleText);
            result.Children.Add(separator);

            return result;
        }

        /// <summary>
        /// Starts Cloud Drive with the chosen server and local path; StartCloudDrive awaits it
        /// before closing the window.
        /// </summary>
        internal interface IStartCloudDrive
        {
            internal System.Threading.Tasks.Task WithInfoAsync(
                VcsTrayArguments args,
                string cloudServer,
                string configFilePath,
                string cloudDrivePath,
                AppTrayIcon appTrayIcon);
        }

        readonly EventExceptionsCatcher mEventExceptionsCatcher =
            new EventExceptionsCatcher();

        /// <summary>
        /// Set by OAuthSignIn.INotify.Success or ContinueToSelectCloudDrivePath before the path
        /// panel is shown.
        /// </summary>
        string mCloudServer;

        /// <summary>
        /// Each of these stays null until its step is first shown.
        /// </summary>
        WaitingSignInPanel mWaitingSignInPanel;
        CreateUGOSubscriptionPanel mCreateUGOSubscriptionPanel;
        CreateNonConnectedWorkspacePanel mCreateWorkspacePanel;
        SelectOrganizationPanel mSelectOrganizationPanel;
        SelectCloudDrivePathPanel mSelectCloudDrivePathPanel;

        readonly Panel mContentPanel;
        readonly SignInPanel mSignInPanel;

        readonly VcsTrayArguments mArgs;
        readonly PlasticWebRestApi mRestApi;
        readonly CmConnection mCmConnection;
        readonly string mConfigFilePath;
        readonly AppTrayIcon mAppTrayIcon;
        readonly IStartCloudDrive mStartCloudDrive;

        /// <summary>
        /// The window cannot be resized, so these values fix its size.
        /// </summary>
        const int DEFAULT_WIDTH = 820;
        const int DEFAULT_HEIGHT = 540;
    }
}
