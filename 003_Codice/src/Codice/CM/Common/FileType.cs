/*
 * PlainText aliases Text, so both names share value 2; Unknown is 0 and Binary is 1.
 */
namespace Codice.CM.Common
{
    public enum FileType : byte
    {
        Unknown,
        Binary,
        Text,

        PlainText = Text
    }
}
