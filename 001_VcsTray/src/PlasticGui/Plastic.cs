namespace PlasticGui
{
    /// <summary>
    /// The GUI's access to the client core.
    /// </summary>
    public static class Plastic
    {
        public static IPlasticAPI API
        {
            get { return mApi; }
        }

        static readonly IPlasticAPI mApi = new PlasticAPI();
    }
}
