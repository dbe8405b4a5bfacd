namespace PlasticPipe.PlasticProtocol.Messages
{
    /// <summary>
    /// The part of the call context that a ChangeInCallContext method changes; sent as one byte.
    /// </summary>
    public enum ChangeInCallContext : byte
    {
        TransactionChanged,
        SecurityCtxChanged,
        CredentialsChanged
    }
}
