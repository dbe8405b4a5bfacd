/*
 * An update result whose message and updated-item lists are always empty; errors come only from
 * the applier result tree, and a null ApplierResult means no errors.
 */
using System.Collections.Generic;

using Codice.Client.Commands;

namespace Codice.Client.BaseCommands
{
    public class FastUpdateResult : IUpdateResult
    {
        public List<ReportLine> GetMessages()
        {
            List<ReportLine> lResult = new List<ReportLine>(0);
            return lResult;
        }

        public List<string> GetUpdatedItems()
        {
            return new List<string>();
        }

        public bool HasErrors()
        {
            if (ApplierResult == null)
                return false;

            return ApplierResult.HasErrors();
        }

        public FastUpdateStats Stats;
        public FastUpdateApplierResult ApplierResult;
    }
}
