using Avalonia;
using Avalonia.Styling;
using Avalonia.Themes.Fluent;

namespace AppUiFramework.Theme
{
    /// <summary>
    /// The application's look: the Fluent theme in its light or dark variant.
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
                if (Application.Current.Styles.Count == 0)
                    Application.Current.Styles.Add(new FluentTheme());
            });

            span.Add("Set theme variant", () =>
                SwitchTheme(useDarkTheme ? Name.Dark : Name.Light));
        }

        public static void SwitchTheme(Name theme)
        {
            mCurrent = theme;
            Application.Current.RequestedThemeVariant =
                theme == Name.Dark ? ThemeVariant.Dark : ThemeVariant.Light;
        }

        static Name mCurrent = Name.Light;
    }
}
