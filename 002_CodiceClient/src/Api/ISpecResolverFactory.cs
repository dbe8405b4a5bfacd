/*
 * Supplies a SpecResolver through one parameterless factory method.
 */
using Codice.Client.Common;
using static Codice.CM.Common.AttributeChecker;

namespace Codice.Client.Api
{
    public interface ISpecResolverFactory
    {
        SpecResolver GetSpecResolver();
    }
}
