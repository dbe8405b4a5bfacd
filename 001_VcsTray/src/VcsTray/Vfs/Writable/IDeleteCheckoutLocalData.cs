/*
 * A single call that takes the node id of the checkout whose local data goes.
 */
namespace VcsTray.Vfs.Writable
{
    internal interface IDeleteCheckoutLocalData
    {
        void Delete(ulong nodeId);
    }
}
