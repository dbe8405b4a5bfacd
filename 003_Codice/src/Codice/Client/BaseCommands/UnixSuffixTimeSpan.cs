/*
 * Parses a duration written as number-unit pairs, such as "1w2d" or "2h 30m", into a TimeSpan and
 * reports success through the return value. The word "infinite" in any case maps to
 * Timeout.InfiniteTimeSpan, and blank input fails. Otherwise the whole string must match the
 * pattern, and each captured pair is converted and summed.
 */
using System;
using System.Text.RegularExpressions;
using System.Threading;

namespace Codice.Client.BaseCommands
{
    public static class UnixSuffixTimeSpan
    {
        public static bool TryParse(string input, out TimeSpan result)
        {
            // Set before any early return so that a failed parse always leaves result at zero.
            result = TimeSpan.Zero;
            if (string.IsNullOrWhiteSpace(input))
                return false;

            if (string.Equals(input.Trim(), "infinite", StringComparison.OrdinalIgnoreCase))
            {
                result = Timeout.InfiniteTimeSpan;
                return true;
            }

            // The outer group repeats, so each pair adds one capture to both the value group and
            // the unit group; spaces are allowed between pairs and at the end.
            var regex = new Regex(@"^(?:\s*(?<value>\d+)(?<unit>[wdhms]))+\s*$", RegexOptions.IgnoreCase);
            var match = regex.Match(input);

            if (!(match.Success))
            {
                result = TimeSpan.Zero;
                return false;
            }

            CaptureCollection units = match.Groups["unit"].Captures;
            CaptureCollection values = match.Groups["value"].Captures;

            if (!(units.Count == values.Count))
            {
                result = TimeSpan.Zero;
                return false;
            }

            // The captures are read pairwise by index. For example, "1d 2h30m" becomes 1 day, then
            // 2 hours, then 30 minutes, giving 26 hours 30 minutes; a repeated unit such as "1h1h"
            // adds up to 2 hours.
            for (var i = 0; i < units.Count; i++)
            {
                var value = int.Parse(values[i].Value);
                var key = char.ToLower(units[i].Value[0]);

                switch (key)
                {
                    case 'w':
                        result += TimeSpan.FromDays(value * 7);
                        break;
                    case 'd':
                        result += TimeSpan.FromDays(value);
                        break;
                    case 'h':
                        result += TimeSpan.FromHours(value);
                        break;
                    // Lowercase or uppercase 'm' always means minutes; months are not supported.
                    case 'm':
                        result += TimeSpan.FromMinutes(value);
                        break;
                    case 's':
                        result += TimeSpan.FromSeconds(value);
                        break;
                    default:
                        result = TimeSpan.Zero;
                        return false;
                }
            }
            return true;
        }
    }
}
