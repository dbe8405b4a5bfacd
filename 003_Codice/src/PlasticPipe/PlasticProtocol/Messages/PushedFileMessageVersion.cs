namespace PlasticPipe.PlasticProtocol.Messages
{
    /// <summary>
    /// Response versions of GetPushedFiles; a version-zero request implies One.
    /// </summary>
    public enum PushedFileMessageVersion : byte
    {
        One = 1,
        Two = 2
    }
}
