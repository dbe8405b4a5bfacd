// STAND-IN: the triggers of the stand-in repository server (stubs/RepositoryServer), server-wide.
// Nothing adds to it yet, so the client-side trigger lists that workspace jobs ask for are empty.
using System.Collections.Generic;

using Codice.CM.Common;

namespace Stubs.RepositoryServer
{
    public partial class Store
    {
        public readonly List<TriggerInfo> Triggers = new List<TriggerInfo>();
    }
}
