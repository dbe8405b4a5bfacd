namespace PlasticGui
{
    /// <summary>
    /// Which GUI a window belongs to: the full one or the simplified one.
    /// </summary>
    public enum PlasticFlavor
    {
        Plastic,
        Gluon
    }
}
