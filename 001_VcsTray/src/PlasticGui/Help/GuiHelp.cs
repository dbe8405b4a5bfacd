namespace PlasticGui.Help
{
    /// <summary>
    /// The help tips of one of the GUIs.
    /// </summary>
    public class GuiHelp
    {
        public static GuiHelp ForPlastic()
        {
            return mPlasticHelp;
        }

        static readonly GuiHelp mPlasticHelp = new GuiHelp();
    }
}
