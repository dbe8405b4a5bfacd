/*
 * Builds the moved-item matching settings for a command from its parsed arguments. The allowed
 * change ratio comes from a similarity percentage, and three flags come from whether single
 * switches are present.
 */
using Codice.Client.BaseCommands;
using Codice.Client.Commands;
using Codice.Client.Common;

namespace Codice.Client.Cm.Commands
{
    internal static class BuildMovedMatchingOptions
    {
        internal static MovedMatchingOptions FromCla(CommandLineArguments cla)
        {
            MovedMatchingOptions result = new MovedMatchingOptions();

            result.AllowedChangesPerUnit = GetAllowedChangesPerUnit(cla);

            result.bTxtMatchingOnlySameExtension = cla["--txtsameext"] != null;
            // The sense is inverted here: binary matching stays limited to files with the same
            // extension unless --binanyext is given.
            result.bBinMatchingOnlySameExtension = cla["--binanyext"] == null;

            result.bPreferSameNameMatch = cla["--prefersamenamematch"] != null;

            return result;
        }

        static double GetAllowedChangesPerUnit(CommandLineArguments cla) 
        {
            // -p wins when both -p and --percentofsimilarity are present.
            string percentOfSimilarityOption = cla["-p"] == null
                ? cla["--percentofsimilarity"] : cla["-p"];

            if (percentOfSimilarityOption == null)
                return 0.2;

            int value = -1;
            try
            {
                value = int.Parse(percentOfSimilarityOption);
            }
            catch
            {
                throw new CmClientException("WRONG_PERCENT_VALUE", percentOfSimilarityOption);
            }

            // Accepted values run from 1 to 100 inclusive; text that is not an integer, 0 and 101
            // all raise the same WRONG_PERCENT_VALUE error.
            if (value <= 0 || value > 100)
            {
                throw new CmClientException("WRONG_PERCENT_VALUE", percentOfSimilarityOption);
            }

            // Turns a similarity percentage into an allowed fraction of change, so 80 gives 1.0 -
            // 0.80 = 0.2, the same value used when no option is given. Decimal arithmetic keeps
            // the subtraction exact before the result is converted to double.
            return (double)(1.0m - ((decimal)value / 100.0m));
        }
    }
}
