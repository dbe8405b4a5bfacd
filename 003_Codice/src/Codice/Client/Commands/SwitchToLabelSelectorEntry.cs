/*
 * Switch target for a label; a null or empty label name throws a CmException.
 */
using Codice.CM.Common;

namespace Codice.Client.Commands
{
    public class SwitchToLabelSelectorEntry : SwitchToSelectorEntry
    {
        public string label;

        public SwitchToLabelSelectorEntry(RepositoryInfo repInfo, string labelName)
                : base(repInfo)
        {
            if (string.IsNullOrEmpty(labelName))
                throw new CmException("SWITCH_SELECTOR_ERROR_INVALID_RULE");

            label = labelName;
        }

        /// <summary>
        /// Example: label BL1 gives the rule label "BL1".
        /// </summary>
        public override string GetSwitchRule()
        {
            return string.Format("label {0}", Quote(label));
        }
    }
}
