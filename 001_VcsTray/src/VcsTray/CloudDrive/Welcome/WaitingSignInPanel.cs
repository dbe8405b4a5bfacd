/*
 * Shows the waiting state while the user finishes signing in through a browser: a message, a
 * progress area and a Cancel button. BuildComponents creates the progress controls.
 * SignInForWorkspaces later hands them, with the REST API, connection and notify, to an
 * OAuthSignIn given a Browser, and the result reaches the owner through that notify. Both the
 * Cancel button and Dispose call Cancel on the same OAuthSignIn instance.
 */
using System;

using Avalonia.Controls;
using Avalonia.Interactivity;

using AppUiFramework;
using AppUiFramework.Exceptions;
using Codice.Client.Common;
using PlasticAvalonia.Ui;
using PlasticGui;

namespace VcsTray.CloudDrive.Welcome
{
    internal class WaitingSignInPanel : StackPanel
    {
        internal WaitingSignInPanel(
            Operations.OAuthSignIn.INotify notify,
            Codice.Client.Common.WebApi.IPlasticWebRestApi restApi,
            CmConnection cmConnection)
        {
            mNotify = notify;
            mRestApi = restApi;
            mCmConnection = cmConnection;

            BuildComponents();
        }

        /// <summary>
        /// Relies on mProgressControls, which BuildComponents creates in the constructor. It
        /// restores the waiting text at the start of every attempt.
        /// </summary>
        internal void SignInForWorkspaces()
        {
            mExplanationLabel.Text = PlasticLocalization.GetString(
                PlasticLocalization.Name.SignInWaitingForSession);

            mSignIn.ForWorkspaces(
                mRestApi,
                mProgressControls,
                mNotify,
                mCmConnection,
                new Operations.OAuthSignIn.Browser());
        }

        /// <summary>
        /// Removes the cancel handler, then cancels the sign-in just as the Cancel button does.
        /// </summary>
        internal void Dispose()
        {
            mEventExceptionsCatcher.UnsetClickEvent(
                mCancelBrowserSignInWait,
                CancelWaitingForSession_Click);

            mSignIn.Cancel();
        }

        void CancelWaitingForSession_Click(object sender, EventArgs e)
        {
            mSignIn.Cancel();
        }

        void BuildComponents()
        {
            VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center;

            mExplanationLabel = ControlBuilder.TextBlocks.CreateTextBlock(
                PlasticLocalization.GetString(PlasticLocalization.Name.SignInWaitingForSession));                

            mExplanationLabel.HorizontalAlignment =
                Avalonia.Layout.HorizontalAlignment.Center;

            ValidationArea progress = new ValidationArea();
            // NoWrap keeps the progress message on one line, so the centered row beside the Cancel
            // button doesn't grow taller.
            progress.Label.TextWrapping = Avalonia.Media.TextWrapping.NoWrap;
            progress.HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Center;

            mCancelBrowserSignInWait = ControlBuilder.Buttons.CreateButton(
                PlasticLocalization.GetString(PlasticLocalization.Name.CancelButton));

            // IsCancel lets Escape raise the same click handler as the mouse.
            mCancelBrowserSignInWait.IsCancel = true;
            mEventExceptionsCatcher.SetClickEvent(
                mCancelBrowserSignInWait, CancelWaitingForSession_Click);

            mCancelBrowserSignInWait.HorizontalAlignment =
                Avalonia.Layout.HorizontalAlignment.Center;

            // Wraps the ValidationArea's progress bar and label so OAuthSignIn can report its
            // progress into them.
            mProgressControls = new ProgressControlsForDialogs(
                progress.Progress,
                progress.Label);

            Avalonia.Controls.Panel panel = EntriesPacker.CreateHPanel(
                5,
                progress,
                mCancelBrowserSignInWait);

            panel.HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Center;
            panel.Margin = new Avalonia.Thickness(0, 20, 0, 0);

            Children.Add(mExplanationLabel);
            Children.Add(panel);
        }

        TextBlock mExplanationLabel;        
        Button mCancelBrowserSignInWait;
        IProgressControls mProgressControls;

        readonly Operations.OAuthSignIn.INotify mNotify;
        /// <summary>
        /// One OAuthSignIn per panel, so Cancel reaches the attempt this panel started.
        /// </summary>
        readonly Operations.OAuthSignIn mSignIn = new Operations.OAuthSignIn();
        readonly EventExceptionsCatcher mEventExceptionsCatcher = new EventExceptionsCatcher();

        readonly CmConnection mCmConnection;
        readonly Codice.Client.Common.WebApi.IPlasticWebRestApi mRestApi;
    }
}
