/*
 * Exposes a SpecResolver bound to one repository through IObjectSpecResolver, forwarding object-id
 * and object-info lookups for a spec unchanged.
 */
using Codice.Client.Common;
using Codice.CM.Common;
using static Codice.CM.Common.AttributeChecker;

namespace Codice.Client.BaseCommands.Find
{
    internal class FindSpecResolver : IObjectSpecResolver
    {
        internal FindSpecResolver(RepositoryInfo repInfo)
        {
            mResolver = new SpecResolver(repInfo);
        }

        long IObjectSpecResolver.GetObjectId(ObjectSpec spec)
        {
            return mResolver.GetObjectIdFromSpec(spec);
        }

        ObjectInfo IObjectSpecResolver.GetObjectInfoFromSpec(ObjectSpec spec)
        {
            return mResolver.GetObjectInfoFromSpec(spec);
        }

        readonly SpecResolver mResolver;
    }
}
