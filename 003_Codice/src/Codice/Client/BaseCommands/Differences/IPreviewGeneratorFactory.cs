namespace Codice.Client.BaseCommands.Differences
{
    /// <summary>
    /// Tells which file extensions a preview (image diff) can be generated for.
    /// </summary>
    public interface IPreviewGeneratorFactory
    {
        bool IsSupportedExtension(string extension);
    }
}
