/*
 * Checks that the not-found-on-source error built from a server, repository, number and path
 * equals the localized DownloadMissingFileNotFoundOnSource text exactly as GetString returns it.
 */
using Codice.Client.BaseCommands;
using Codice.Client.BaseCommands.Download;
using Xunit;

namespace Codice.Tests.BaseCommands
{
    public class DownloadMissingFileErrorMessageBuilderTests
    {
        [Fact]
        public void DataMissingOnTheSourceIsNotToldAsNoSource()
        {
            Assert.Equal(
                BaseCommandsLocalization.GetString(
                    BaseCommandsLocalization.Name.DownloadMissingFileNotFoundOnSource),
                DownloadMissingFileErrorMessageBuilder.GetNotFoundOnSourceError(
                    "localhost:8087", "r1", 5, "/a.txt"));
        }
    }
}
