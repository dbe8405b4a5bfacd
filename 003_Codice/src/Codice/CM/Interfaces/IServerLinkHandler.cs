/*
 * Declares link lookups in a repository: one LinkInfo by Int64 id, one by name, or a LinkInfo
 * array for the RepId. Each call ends with trId, the caller's SEID and clientMachine.
 */
using Codice.CM.Common;
using System;

namespace Codice.CM.Interfaces
{
   public interface IServerLinkHandler
   {
      LinkInfo GetLinkInfo(
          uint orgId,
          RepId repId,
          Int64 linkId,
          System.Guid trId,
          SEID user,
          string clientMachine);

      LinkInfo GetLinkInfoByName(
          uint orgId,
          RepId repId,
          System.String linkName,
          System.Guid trId,
          SEID user,
          string clientMachine);

      LinkInfo[] GetLinkList(
          uint orgId,
          RepId repId,
          System.Guid trId,
          SEID user,
          string clientMachine);
   }
}
