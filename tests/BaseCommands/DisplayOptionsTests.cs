/*
 * Checks that DisplayOptions returns a date filter name set on it, both from DateFilterName and
 * from DateFilter.FilterName, and returns a start date set on it.
 */
using System;

using Codice.Client.BaseCommands.BranchExplorer.Layout;
using Xunit;

namespace Codice.Tests.BaseCommands
{
    public class DisplayOptionsTests
    {
        [Fact]
        public void TheFirstDateNameAndStartDateSetAreKept()
        {
            DisplayOptions options = new DisplayOptions();
            options.DateFilterName = "last sprint";
            Assert.Equal("last sprint", options.DateFilterName);
            Assert.Equal("last sprint", options.DateFilter.FilterName);

            DateTime start = new DateTime(2024, 3, 1);
            // A fresh instance, so the start date is read back with no date filter name set on the
            // same object.
            options = new DisplayOptions();
            options.StartDate = start;
            Assert.Equal(start, options.StartDate);
        }
    }
}
