/*
 * Supplies an IBranchResolver through one parameterless factory method.
 */
using Codice.Client.Common;

namespace Codice.Client.Api
{
    public interface IBranchResolverFactory
    {
        IBranchResolver GetBranchResolver();
    }
}
