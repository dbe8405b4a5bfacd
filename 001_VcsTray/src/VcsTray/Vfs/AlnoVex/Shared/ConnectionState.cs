namespace VcsTray.Vfs.AlnoVex.Shared
{
    /// <summary>
    /// Disconnected is 0, so a default-initialized field reads as Disconnected.
    /// </summary>
    public enum ConnectionState
    {
        Disconnected,
        Connecting,
        Connected
    }
}
