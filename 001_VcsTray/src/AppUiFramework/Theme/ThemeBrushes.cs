/*
 * GetBrush maps each colour name to a pair of hex values and picks the dark or the light one from
 * AppTheme.Current at the moment of the call. A brush fetched before a theme switch keeps the old
 * colour. Several names share one pair. Each call parses the hex string and builds a new
 * SolidColorBrush, and nothing is cached.
 */
using Avalonia.Media;

namespace AppUiFramework.Theme
{
    /// <summary>
    /// The named colours of the UI, in the light or the dark variant of the current theme.
    /// </summary>
    public static class ThemeBrushes
    {
        public enum Name
        {
            Background,
            BROWSER_PANEL_BACKGROUND,
            DynamicEnabledIcon,
            DynamicIcon,
            EmptyStateImageFill,
            EmptyStateMessage,
            ErrorForeground,
            GenericPanelBackground,
            GrayLight,
            InputBackground,
            InteractableActiveBorderColour,
            SuccessForeground,
            SyncIssuesBorder,
            TextBoxError,
            TextForeGround,
            WindowBackground
        }

        public static IBrush GetBrush(Name name)
        {
            // The theme is read once per call, so the colour follows the theme that is current
            // when the brush is asked for.
            bool dark = AppTheme.Current == AppTheme.Name.Dark;

            switch (name)
            {
                case Name.Background:
                case Name.WindowBackground:
                    return Brush(dark ? "#202020" : "#FFFFFF");
                case Name.GenericPanelBackground:
                case Name.BROWSER_PANEL_BACKGROUND:
                    return Brush(dark ? "#2B2B2B" : "#F3F3F3");
                case Name.InputBackground:
                    return Brush(dark ? "#2D2D2D" : "#FFFFFF");
                case Name.DynamicEnabledIcon:
                case Name.InteractableActiveBorderColour:
                    return Brush(dark ? "#60CDFF" : "#005FB8");
                case Name.DynamicIcon:
                case Name.EmptyStateImageFill:
                case Name.GrayLight:
                    return Brush(dark ? "#8A8A8A" : "#A0A0A0");
                case Name.EmptyStateMessage:
                    return Brush(dark ? "#C5C5C5" : "#5C5C5C");
                case Name.ErrorForeground:
                case Name.TextBoxError:
                    return Brush(dark ? "#FF99A4" : "#C42B1C");
                case Name.SuccessForeground:
                    return Brush(dark ? "#6CCB5F" : "#0F7B0F");
                case Name.SyncIssuesBorder:
                    return Brush(dark ? "#3D3D3D" : "#E5E5E5");
                // Of the named values, only TextForeGround has no case of its own, so it lands
                // here: white on dark and near-black on light.
                default:
                    return Brush(dark ? "#FFFFFF" : "#1B1B1B");
            }
        }

        /// <summary>
        /// Color.Parse reads the #RRGGBB strings above, and every call returns a fresh brush
        /// instance.
        /// </summary>
        static IBrush Brush(string color)
        {
            return new SolidColorBrush(Color.Parse(color));
        }
    }
}
