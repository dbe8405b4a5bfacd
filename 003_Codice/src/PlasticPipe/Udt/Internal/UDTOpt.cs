namespace PlasticPipe.Udt.Internal
{
    /// <summary>
    /// The UDT socket options that SocketSettings sets (see UdtSocket).
    /// </summary>
    public enum UDTOpt
    {
        UDT_SNDTIMEO,
        UDT_RCVTIMEO,
        UDT_SNDBUF,
        UDT_RCVBUF
    }
}
