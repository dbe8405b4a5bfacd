namespace Codice.Client.Common
{
    public enum EncodingType
    {
        None,
        Ansi,
        Ascii,
        Utf7,
        Utf8,
        Utf8WithBom,
        Utf16LittleEndian,
        Utf16BigEndian,
        Utf32LittleEndian,
        Utf32BigEndian
    }
}
