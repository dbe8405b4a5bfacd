namespace Codice.Client.Commands.CheckIn
{
    public enum EnumCheckinStatus
    {
        Started,
        WaitingForUpload,
        Finished
    }
}
