/*
 * Builds a fixed-size window centred on the screen, stacking a 64-unit logo, the given title
 * repeated as a heading, the version text and a Close button inside a 20-unit margin.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;

using AppUiFramework;

using PlasticGui;

namespace PlasticAvalonia
{
    /// <summary>
    /// Shows the program's name and version.
    /// </summary>
    public class AboutWindow : Window
    {
        public AboutWindow(string title)
        {
            Title = title;
            // SizeToContent together with CanResize off makes the window fit the stacked content
            // exactly.
            SizeToContent = SizeToContent.WidthAndHeight;
            CanResize = false;
            WindowStartupLocation = WindowStartupLocation.CenterScreen;

            Image logo = ControlBuilder.Images.CreateImage(
                PlasticImages.GetImage(PlasticImages.Name.PlasticLogo), LOGO_SIZE, LOGO_SIZE);
            logo.HorizontalAlignment = HorizontalAlignment.Center;

            // The version text is read once, when the window is built, and does not refresh
            // afterwards.
            TextBlock version = ControlBuilder.TextBlocks.CreateTextBlock(
                GetAboutDialogData.PlasticSCMVersion());
            version.HorizontalAlignment = HorizontalAlignment.Center;

            Button closeButton = ControlBuilder.Buttons.CreateButton(
                PlasticLocalization.GetString(PlasticLocalization.Name.CloseButton));
            // IsCancel lets the Escape key close the window through the same Click handler.
            closeButton.IsCancel = true;
            closeButton.Click += (sender, args) => Close();

            Panel content = EntriesPacker.CreateVPanel(
                logo,
                ControlBuilder.TextBlocks.CreateTitle(title),
                version,
                EntriesPacker.CreateRightAlignedButtonsPanel(closeButton));
            content.Margin = new Thickness(MARGIN);

            Content = content;
        }

        const double LOGO_SIZE = 64;
        const double MARGIN = 20;
    }
}
