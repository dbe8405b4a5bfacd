/*
 * Pairs one change with the pending changes found to depend on it.
 */
using System.Collections.Generic;

using Codice.CM.Common;

namespace Codice.Client.BaseCommands
{
    public class ChangeDependencies
    {
        public ChangeInfo Change;
        public IList<ChangeInfo> Dependencies;
    }
}
