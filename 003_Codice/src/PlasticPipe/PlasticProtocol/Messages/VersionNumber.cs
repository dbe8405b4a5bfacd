namespace PlasticPipe.PlasticProtocol.Messages
{
    /// <summary>
    /// Version numbers of a message, written by MethodVersion.Serialize as one byte.
    /// </summary>
    public enum VersionNumber : byte
    {
        ZERO = 0,
        ONE = 1,
        TWO = 2
    }
}
