/*
 * Changes an object's owner on its server, then records the new owner on the local ObjectInfo.
 */
using Codice.Client.Common;
using Codice.Client.Commands;
using Codice.CM.Common;

namespace Codice.Client.BaseCommands
{
    public class SetOwnerCmdImpl : CmdImpl
    {
        public SetOwnerCmdImpl(ICmdNotifier notifier)
            : base(notifier)
        {
        }

        public void SetOwner(string server, ObjectInfo objInfo, SEID seid)
        {
            RepositorySpecResolverProvider.Invalidate();

            CmConnection.Get().GetSecurityHandler(server).SetOwner(objInfo, seid);

            // Assigned only after the server call returns, so a failing call leaves the local
            // object unchanged.
            objInfo.Owner = seid;
        }
    }
}
