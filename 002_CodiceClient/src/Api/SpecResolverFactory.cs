/*
 * Creates a new SpecResolver on each call; ObjectInfoProvider asks for one per revision spec it
 * resolves.
 */
using Codice.Client.Common;
using static Codice.CM.Common.AttributeChecker;

namespace Codice.Client.Api
{
    public class SpecResolverFactory : ISpecResolverFactory
    {
        public SpecResolver GetSpecResolver()
        {
            return new SpecResolver();
        }
    }
}
