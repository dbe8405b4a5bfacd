/*
 * Declares trigger operations without the orgId, trId, user and client machine that
 * IServerTriggerHandler carries, and has no lookup by id.
 */
using Codice.CM.Common;

namespace Codice.CM.Interfaces
{
    public interface ITriggerHandler
    {
        TriggerInfo CreateTrigger(TriggerInfo trigger);

        void DeleteTrigger(TriggerInfo trigger);

        void UpdateTrigger(TriggerInfo trigger);

        TriggerInfo GetTrigger(
            EnumTriggerType type, EnumTriggerEventType subtype, int position,
            RepositoryType repositoryType);

        TriggerInfo[] GetTriggerList(EnumTriggerType type, EnumTriggerEventType subtype, RepositoryType repositoryType);

        TriggerInfo[] GetFullTriggerList(RepositoryType repositoryType);

        /// <summary>
        /// Takes only triggerTrId, the Guid the server version passes alongside its own trId.
        /// </summary>
        void ExecuteAfterTrigger(System.Guid triggerTrId);
    }
}
