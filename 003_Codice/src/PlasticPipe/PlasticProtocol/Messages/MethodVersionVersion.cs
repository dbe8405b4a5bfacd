namespace PlasticPipe.PlasticProtocol.Messages
{
    /// <summary>
    /// Version numbers of a message, written by MethodVersion.Serialize as one byte.
    /// </summary>
    public enum MethodVersionVersion : byte
    {
        Zero = 0,
        One = 1,
        Two = 2
    }
}
