/*
 * Three states: not defined (0, the default), persistent and not persistent.
 */
namespace Codice.Client.BaseCommands.Changelist
{
    public enum Persistence
    {
        NotDefined,
        Persistent,
        NotPersistent
    }
}
