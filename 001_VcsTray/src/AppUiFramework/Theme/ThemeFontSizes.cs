namespace AppUiFramework.Theme
{
    public static class ThemeFontSizes
    {
        public enum Name
        {
            Footer,
            SmallDetail,
            StatusText
        }

        public static double GetFontSize(Name name)
        {
            switch (name)
            {
                case Name.StatusText:
                    return 14;
                case Name.Footer:
                    return 12;
                default:
                    return 11;
            }
        }
    }
}
