/*
 * Base for switch targets; each subclass turns its target into a selector rule string. The
 * constructor rejects a null repository before any subclass check runs.
 */
using Codice.CM.Common;

namespace Codice.Client.Commands
{
    public abstract class SwitchToSelectorEntry
    {
        public RepositoryInfo repInfo;

        public abstract string GetSwitchRule();

        public SwitchToSelectorEntry(RepositoryInfo repInfo)
        {
            if (repInfo == null)
                throw new CmException("SWITCH_SELECTOR_ERROR_INVALID_RULE");

            this.repInfo = repInfo;
        }

        /// <summary>
        /// Null or empty input comes back unchanged; anything else is wrapped in double quotes.
        /// </summary>
        protected string Quote(string s)
        {
            if (s == string.Empty || s == null)
                return s;

            return string.Format("\"{0}\"", s);
        }
    }
}
