/*
 * GetFontSize returns 14 for StatusText and 12 for Footer1, while SmallDetail and any other value
 * get 11 through the default case.
 */
namespace AppUiFramework.Theme
{
    public static class ThemeFontSizes
    {
        public enum Name
        {
            Footer1,
            SmallDetail,
            StatusText
        }

        public static double GetFontSize(Name name)
        {
            switch (name)
            {
                case Name.StatusText:
                    return 14;
                case Name.Footer1:
                    return 12;
                default:
                    return 11;
            }
        }
    }
}
