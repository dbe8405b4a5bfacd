/*
 * Checkout mode for merged files backed by int; None is 0 and is the default value.
 */
namespace Codice.Client.Commands
{
    public enum MergeFileCheckoutMode : int
    {
        None,
        DontCheckout,
        DontCheckoutIfLocked,
    }
}
