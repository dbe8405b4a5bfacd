namespace Codice.Client.Commands
{
    public enum Status
    {
        Private,
        NotInWorkspace,
        NotFound,
        Ignored,
        Added,
        AddedCheckedOut,
        Changed,
        CheckedOut,
        CheckedOutMoved,
        CheckedIn,
        PrivateMoved,
        NotOnDisk,
        NotControlled,
        AddedNotOnDisk,
        CheckOut,
        CheckoutNotOnDisk,
        CheckinNotOnDisk,
        Controlled
    }
}
