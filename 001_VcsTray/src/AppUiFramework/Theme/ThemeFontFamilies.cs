// DownloadNewVersionBar asks ThemeFontFamilies for the font of its tooltip. It names the theme's
// font families.
using Avalonia.Media;

namespace AppUiFramework.Theme
{
    public static class ThemeFontFamilies
    {
        public enum Name
        {
            Default,
            Monospace
        }

        public static FontFamily GetFontFamily(Name name)
        {
            switch (name)
            {
                case Name.Monospace:
                    return mMonospace;
                default:
                    return FontFamily.Default;
            }
        }

        static readonly FontFamily mMonospace =
            new FontFamily("Cascadia Mono, Consolas, Menlo, DejaVu Sans Mono, monospace");
    }
}
