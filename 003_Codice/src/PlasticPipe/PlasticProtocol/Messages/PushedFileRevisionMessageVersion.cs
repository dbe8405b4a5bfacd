namespace PlasticPipe.PlasticProtocol.Messages
{
    /// <summary>
    /// Response versions of GetPushedFileRevisions; a version-zero request implies Zero.
    /// </summary>
    public enum PushedFileRevisionMessageVersion : byte
    {
        Zero = 0,
        One = 1,
        Two = 2,
        Three = 3
    }
}
