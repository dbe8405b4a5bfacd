using Codice.CM.Common;
using Codice.CM.Common.Tree;

namespace Codice.Client.Commands.Xlinks
{
    public interface IXlinkResolver
    {
        ClientXlink ConvertXlinkToClientXlink(Xlink xlink, RepositorySpec parentRepSpec);
    }
}
