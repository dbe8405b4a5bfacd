/*
 * Serializable wrapper that carries a list of branch heads.
 */
using System;
using System.Collections.Generic;

namespace Codice.CM.Common.Replication
{
    [Serializable]
    public class BranchesHeadsData
    {
        public IList<BranchHead> Heads;
    }
}
