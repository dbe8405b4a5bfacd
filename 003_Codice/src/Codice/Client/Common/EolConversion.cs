namespace Codice.Client.Common
{
    public enum EolConversion
    {
        None,
        Auto,
        LF,
        CRLF,
        CR
    }
}
