namespace Codice.Foreign.P4.Tasks.CommandLine
{
    /// <summary>
    /// The member names are the words of a client spec's LineEnd field, which is written with the
    /// enum's name.
    /// </summary>
    public enum P4LineEnd
    {
        local,
        unix,
        mac,
        win,
        share
    }
}
