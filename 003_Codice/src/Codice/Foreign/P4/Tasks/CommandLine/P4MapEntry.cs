/*
 * One line of a view mapping, holding a typed pair of left and right paths, with value equality.
 */
using System;

namespace Codice.Foreign.P4.Tasks.CommandLine
{
    public class P4MapEntry
    {
        public readonly P4MapType Type;
        public readonly string Left;
        public readonly string Right;

        public P4MapEntry(P4MapType type, string left, string right)
        {
            Type = type;
            Left = left;
            Right = right;
        }

        public override bool Equals(object obj)
        {
            if (!(obj is P4MapEntry))
                return false;

            P4MapEntry entry = obj as P4MapEntry;

            // When the other entry has no Right path, Right is ignored and only Type and Left
            // decide equality.
            if (entry.Right != null)
                return Type == entry.Type &&
                     Left.Equals(entry.Left) &&
                     Right.Equals(entry.Right);

            return Type == entry.Type && Left.Equals(entry.Left);
        }
    }
}
