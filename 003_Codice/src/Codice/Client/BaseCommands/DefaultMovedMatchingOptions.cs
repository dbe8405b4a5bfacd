/*
 * Builds the default MovedMatchingOptions: up to 0.2 per unit of changes is allowed, binary
 * matches need the same extension, and text matches do not.
 */
using Codice.Client.Commands;
using Codice.Client.Common.Threading;

namespace Codice.Client.BaseCommands
{
    public static class DefaultMovedMatchingOptions
    {
        public const double DEFAULT_PERUNIT_OF_CHANGES = 0.2; //0.0-1.0

        public static MovedMatchingOptions Build()
        {
            MovedMatchingOptions matchOptions = new MovedMatchingOptions();

            matchOptions.AllowedChangesPerUnit = DEFAULT_PERUNIT_OF_CHANGES;

            matchOptions.bBinMatchingOnlySameExtension = true;
            matchOptions.bTxtMatchingOnlySameExtension = false;

            return matchOptions;
        }
    }
}
