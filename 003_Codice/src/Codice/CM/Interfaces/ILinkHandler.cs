/*
 * Declares read-only LinkInfo lookups in a repository: by id, by name, or as a full list.
 */
using Codice.CM.Common;

namespace Codice.CM.Interfaces
{
    public interface ILinkHandler
    {
        LinkInfo GetLinkInfo(RepId repId, long linkId);
        LinkInfo GetLinkInfoByName(RepId repId, string lnkName);
        LinkInfo[] GetLinkList(RepId repId);
    }
}
