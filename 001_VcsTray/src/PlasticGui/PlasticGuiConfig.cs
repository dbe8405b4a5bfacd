namespace PlasticGui
{
    /// <summary>
    /// The GUI settings. InitAsDefaultInMemory puts the defaults in place without a settings file,
    /// for programs that keep none.
    /// </summary>
    public class PlasticGuiConfig
    {
        public static void InitAsDefaultInMemory()
        {
            mInstance = new PlasticGuiConfig();
        }

        static PlasticGuiConfig mInstance;
    }
}
