/*
 * Parses a repository id given as one unsigned number or as two joined by an underscore; anything
 * else gives RepId.Invalid. Example: "42" gives RepId(42), "3_17" gives RepId(3, 17), and "3_" or
 * "x_17" are invalid.
 */
using System;
using Codice.CM.Common;

namespace Codice.CM.Server
{
    public static class RepIdFromString
    {
        public static RepId Get(ReadOnlySpan<char> input)
        {
            if (uint.TryParse(input, out uint repId))
                return new RepId(repId);

            // Only the first underscore splits the input, so "1_2_3" leaves "2_3" as the second
            // part and is invalid.
            int separator = input.IndexOf('_');

            if (separator < 0)
                return RepId.Invalid;

            ReadOnlySpan<char> serverIdChars = input[..separator];

            if (!uint.TryParse(serverIdChars, out uint serverId))
                return RepId.Invalid;

            ReadOnlySpan<char> repIdChars = input[(separator + 1)..];

            if (!uint.TryParse(repIdChars, out uint remoteRepId))
                return RepId.Invalid;

            return new RepId(serverId, remoteRepId);
        }
    }
}
