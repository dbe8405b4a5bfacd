// STAND-IN: the trigger list that the workspace jobs (wk create, update, checkin, checkout, switch)
// ask for before and after their work, from the stand-in server's triggers.
using System.Collections.Generic;

using Codice.CM.Common;

namespace Stubs.RepositoryServer
{
    partial class TriggerHandler
    {
        public TriggerInfo[] GetTriggerList(
            uint orgId,
            EnumTriggerType type,
            EnumTriggerEventType subtype,
            RepositoryType repositoryType,
            System.Guid trId,
            SEID user,
            string clientMachine)
        {
            lock (mStore)
            {
                return mStore.Triggers.FindAll(t =>
                    t.Type == type && t.EventType == subtype &&
                    t.RepositoryType == repositoryType).ToArray();
            }
        }
    }
}
