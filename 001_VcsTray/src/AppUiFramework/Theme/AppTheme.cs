/*
 * Sets up the application styles once and switches between the light and dark variants. Initialize
 * passes two steps to span: adding the Fluent theme with the tree data grid styles, then choosing
 * the starting variant; SwitchTheme can be called again later. mCurrent mirrors the requested
 * variant so other code, such as the PlasticImages cache keys, can read it through Current.
 */
using System;

using Avalonia;
using Avalonia.Markup.Xaml.Styling;
using Avalonia.Styling;
using Avalonia.Themes.Fluent;

namespace AppUiFramework.Theme
{
    /// <summary>
    /// The application's look: the Fluent theme in its light or dark variant, with the look of
    /// the tree data grids.
    /// </summary>
    public static class AppTheme
    {
        public enum Name
        {
            Light,
            Dark
        }

        public static Name Current
        {
            get { return mCurrent; }
        }

        public static void Initialize(bool useDarkTheme, TraceTimer.Span span)
        {
            span.Add("Add Fluent theme", () =>
            {
                // Styles are only added to an empty collection, so calling Initialize again adds
                // no second copy of the themes.
                if (Application.Current.Styles.Count == 0)
                {
                    Application.Current.Styles.Add(new FluentTheme());
                    // The tree data grid styles come from their own assembly; the base URI only
                    // serves to resolve the source, which is already absolute.
                    Application.Current.Styles.Add(new StyleInclude(new Uri(THEME_BASE_URI))
                    {
                        Source = new Uri(TREE_DATA_GRID_THEME_URI)
                    });
                }
            });

            span.Add("Set theme variant", () =>
                SwitchTheme(useDarkTheme ? Name.Dark : Name.Light));
        }

        public static void SwitchTheme(Name theme)
        {
            mCurrent = theme;
            // Current is updated before the variant changes, so code run by the variant change
            // already sees the new name.
            Application.Current.RequestedThemeVariant =
                theme == Name.Dark ? ThemeVariant.Dark : ThemeVariant.Light;
        }

        static Name mCurrent = Name.Light;

        const string THEME_BASE_URI = "avares://VcsTray/";
        const string TREE_DATA_GRID_THEME_URI =
            "avares://Avalonia.Controls.TreeDataGrid/Themes/Fluent.axaml";
    }
}
