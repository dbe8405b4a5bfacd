/*
 * Server comparer that gets a server's info handler from the shared CmConnection instance and
 * reports that no server is the same one.
 */
using Codice.CM.Common;
using Codice.CM.Interfaces;

namespace Codice.Client.Common
{
    internal class CmServerComparer : ServerComparer
    {
        protected override IInfoHandler GetInfoHandler(string server)
        {
            return CmConnection.Get().GetInfoHandler(server);
        }

        public override bool IsSameServer(string server)
        {
            return false;
        }
    }
}
