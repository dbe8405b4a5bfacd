/*
 * Hands out a new BranchResolver on each call, keeping no state.
 */
using Codice.Client.Common;

namespace Codice.Client.Api
{
    internal class BranchResolverFactory : IBranchResolverFactory
    {
        public IBranchResolver GetBranchResolver()
        {
            return new BranchResolver();
        }
    }
}
