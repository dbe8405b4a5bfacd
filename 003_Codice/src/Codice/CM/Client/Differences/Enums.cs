/*
 * Enumerations for the diff and merge views: kinds of difference, conflict states, what a
 * comparison ignores, which side a line came from, movement directions, and how finely differences
 * inside a line are found, stored in a byte.
 */
namespace Codice.CM.Client.Differences
{
    public enum DifferenceType
    {
        Added,
        Removed,
        Replaced,
        Unchanged
    }

    public enum FileConflictTypes
    {
        Automatic,
        NotAutomatic,
        Resolved
    }

    public enum ComparisonMethodTypes
    {
        IgnoreEol,
        IgnoreWhiteSpaces,
        IgnoreEolWhiteSpaces,
        NotIgnore
    }

    public enum LineOriginTypes
    {
        FromSource,
        FromDestination
    }

    public enum MovementDirection
    {
        Left,
        Right,
        Up,
        Down,
        Override
    }

    public enum EnumDifferenceInsideLineCalculationMode : byte
    {
        None,

        ByWords,

        ByChars
    };
}
