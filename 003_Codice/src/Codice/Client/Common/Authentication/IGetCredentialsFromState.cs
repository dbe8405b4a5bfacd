using Codice.CM.Common;

namespace Codice.Client.Common.Authentication
{
    public interface IGetCredentialsFromState
    {
        bool TryGetFromState(out Credentials credentials);
    }
}
