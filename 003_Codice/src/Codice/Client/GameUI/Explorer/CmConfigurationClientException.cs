/*
 * Marks workspace configuration errors, passing the message id and format arguments unchanged to
 * CmClientException.
 */
using Codice.Client.Common;

namespace Codice.Client.GameUI.Explorer
{
    public class CmConfigurationClientException : CmClientException
    {
        public CmConfigurationClientException(string messageId, params object[] param) :
            base(messageId, param)
        {
        }
    }
}
