/*
 * Two interchangeable forms of BranchSpec: BranchNameSpec returns brName as is, and BranchGuidSpec
 * formats brGuid with Guid.ToString. Callers of GetPrintableName therefore need not know which
 * form they hold.
 */
using System;

using Codice.CM.Common;

namespace Codice.Client.Common
{
    public abstract class BranchSpec : RepObjectSpec
    {
        public abstract string GetPrintableName();
    }

    public class BranchNameSpec : BranchSpec
    {
        public string brName;

        public override string GetPrintableName()
        {
            return brName;
        }
    }

    public class BranchGuidSpec : BranchSpec
    {
        public Guid brGuid;

        public override string GetPrintableName()
        {
            return brGuid.ToString();
        }
    }
}
