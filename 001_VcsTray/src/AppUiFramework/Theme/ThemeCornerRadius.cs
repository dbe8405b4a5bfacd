/*
 * GetCornerRadius ignores its argument and always returns a uniform radius of 4, because
 * CornerDefault is the only name.
 */
using Avalonia;

namespace AppUiFramework.Theme
{
    public static class ThemeCornerRadius
    {
        public enum Name
        {
            CornerDefault
        }

        public static CornerRadius GetCornerRadius(Name name)
        {
            return new CornerRadius(DEFAULT_RADIUS);
        }

        const double DEFAULT_RADIUS = 4;
    }
}
