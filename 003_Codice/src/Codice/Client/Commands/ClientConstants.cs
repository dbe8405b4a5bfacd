/*
 * Holds one shared limit, 32767, for comment length.
 */
namespace Codice.Client.Commands
{
    public class ClientConstants
    {
        public const int COMMENT_MAX_LENGTH = 32767;
    }
}
