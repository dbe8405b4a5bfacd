/*
 * Groups shared constants; as const values they are compiled into each caller, so changes need
 * caller rebuilds.
 */
namespace Codice.CM.Triggers
{
    public static class WebTriggerEncryptedSecret
    {
        public const string PREFIX = "|EnC|";
        public const string KEY_VARIABLE_NAME = "_privateTriggerEncryptionKey";

        public const int NONCE_SIZE = 12;
        public const int TAG_SIZE = 16;
    }
}
