namespace Codice.CM.Common
{
    /// <summary>
    /// The item file-system protection value that stands for no protection.
    /// </summary>
    public static class FileSystemProtection
    {
        public const int NONE = -1;
    }
}
