/*
 * Plain data item listed by SyncStorage.GetMappingWarnings, pairing a changeset id with two
 * revision strings.
 */
namespace Codice.Client.BaseCommands.Sync.Storage
{
    public class MappingWarning
    {
        internal long CsetId;
        internal string ForeignRev;
        internal string PlasticRev;
    }
}
