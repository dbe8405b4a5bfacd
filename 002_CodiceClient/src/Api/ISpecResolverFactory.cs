using Codice.Client.Common;

namespace Codice.Client.Api
{
    public interface ISpecResolverFactory
    {
        SpecResolver GetSpecResolver();
    }
}
