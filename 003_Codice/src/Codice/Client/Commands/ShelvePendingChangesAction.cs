namespace Codice.Client.Commands
{
    public enum ShelvePendingChangesAction
    {
        Cancel,
        Shelve,
        ShelveAndBring
    }
}
