/*
 * Settings for matching moved items. AllowedChangesPerUnit defaults to 0 and ignoring EOL and
 * whitespace defaults to true.
 */
namespace Codice.Client.Commands
{
    public class MovedMatchingOptions
    {
        public bool bBinMatchingOnlySameExtension;
        public bool bTxtMatchingOnlySameExtension;
        public bool bPreferSameNameMatch;
        public double AllowedChangesPerUnit = 0;
        public bool bIgnoreEolAndWhitespaces = true;
    }
}
