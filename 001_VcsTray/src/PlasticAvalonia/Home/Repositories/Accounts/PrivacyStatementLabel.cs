using Avalonia.Controls;
using Avalonia.Layout;

using Codice.Utils;

using AppUiFramework;

namespace PlasticAvalonia.Home.Repositories.Accounts
{
    /// <summary>
    /// The line under a sign-in that links to the privacy statement. The address points at this
    /// machine: no public site is named here.
    /// </summary>
    internal static class PrivacyStatementLabel
    {
        internal static Control Create()
        {
            Button result = new Button();
            result.Content = "Privacy statement";
            result.HorizontalAlignment = HorizontalAlignment.Center;
            result.Background = Avalonia.Media.Brushes.Transparent;
            result.Click += (sender, args) => OpenBrowser.TryOpen(PRIVACY_STATEMENT_URL);
            return result;
        }

        const string PRIVACY_STATEMENT_URL = "http://localhost/privacy";
    }
}
