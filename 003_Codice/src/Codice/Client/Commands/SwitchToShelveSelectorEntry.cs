/*
 * Switch target for a shelve; a null or empty shelve name throws a CmException.
 */
using Codice.CM.Common;

namespace Codice.Client.Commands
{
    public class SwitchToShelveSelectorEntry : SwitchToSelectorEntry
    {
        public string Shelve;

        public SwitchToShelveSelectorEntry(RepositoryInfo repInfo, string shelve)
            : base(repInfo)
        {
            if (string.IsNullOrEmpty(shelve))
                throw new CmException("SWITCH_SELECTOR_ERROR_INVALID_RULE");

            Shelve = shelve;
        }

        /// <summary>
        /// Example: shelve s1 gives the rule shelve "s1".
        /// </summary>
        public override string GetSwitchRule()
        {
            return string.Format("shelve {0}", Quote(Shelve));
        }
    }
}
