/*
 * Declares server operations on triggers, each carrying orgId, trId, a SEID user and the client
 * machine. Triggers are created, deleted and updated as whole TriggerInfo objects and read either
 * by long id or by filters that narrow from GetFullTriggerList through GetTriggerList to
 * GetTrigger.
 */
using Codice.CM.Common;
using System;

namespace Codice.CM.Interfaces
{
    public interface IServerTriggerHandler
    {
        TriggerInfo CreateTrigger(
            uint orgId,
            TriggerInfo trigger,
            System.Guid trId,
            SEID user,
            string clientMachine);

        void DeleteTrigger(
            uint orgId,
            TriggerInfo trigger,
            System.Guid trId,
            SEID user,
            string clientMachine);

        void UpdateTrigger(
            uint orgId,
            TriggerInfo trigger,
            System.Guid trId,
            SEID user,
            string clientMachine);

        /// <summary>
        /// GetTriggerById has no counterpart in ITriggerHandler.
        /// </summary>
        TriggerInfo GetTriggerById(
            uint orgId,
            long id,
            System.Guid trId,
            SEID user,
            string clientMachine);

        /// <summary>
        /// Adds an int position to the filters GetTriggerList takes, and returns one TriggerInfo
        /// instead of an array.
        /// </summary>
        TriggerInfo GetTrigger(
            uint orgId,
            EnumTriggerType type,
            EnumTriggerEventType subtype,
            int position,
            RepositoryType repositoryType,
            System.Guid trId,
            SEID user,
            string clientMachine);

        TriggerInfo[] GetTriggerList(
            uint orgId,
            EnumTriggerType type,
            EnumTriggerEventType subtype,
            RepositoryType repositoryType,
            System.Guid trId,
            SEID user,
            string clientMachine);

        TriggerInfo[] GetFullTriggerList(
            uint orgId,
            RepositoryType repositoryType,
            System.Guid trId,
            SEID user,
            string clientMachine);

        /// <summary>
        /// triggerTrId and trId are adjacent Guids, so passing them in the wrong order still
        /// compiles.
        /// </summary>
        void ExecuteAfterTrigger(
            uint orgId,
            Guid triggerTrId,
            System.Guid trId,
            SEID user,
            string clientMachine);
    }
}
