/*
 * Suffixed parts add up, and a padded "Infinite" gives an infinite span.
 */
using System;
using System.Threading;

using Codice.Client.BaseCommands;
using Xunit;

namespace Codice.Tests.BaseCommands
{
    public class UnixSuffixTimeSpanTests
    {
        [Fact]
        public void AddsUpUnitsAndRejectsBareNumbers()
        {
            TimeSpan result;

            Assert.True(UnixSuffixTimeSpan.TryParse("1w2d 3h 90m", out result));
            // 1w2d is 9 days, and 3h plus 90m is 4 h 30 min. Spaces between parts are accepted.
            Assert.Equal(new TimeSpan(9, 4, 30, 0), result);

            Assert.True(UnixSuffixTimeSpan.TryParse(" Infinite ", out result));
            Assert.Equal(Timeout.InfiniteTimeSpan, result);

            Assert.False(UnixSuffixTimeSpan.TryParse("5", out result));
            Assert.False(UnixSuffixTimeSpan.TryParse("5x", out result));
        }
    }
}
