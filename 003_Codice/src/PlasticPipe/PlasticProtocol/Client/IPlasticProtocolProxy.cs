/*
 * Lets callers reach the IInvokeMethod that a proxy sends through.
 */
namespace PlasticPipe.PlasticProtocol.Client
{
    public interface IPlasticProtocolProxy
    {
        IInvokeMethod GetInvokeMethod();
    }
}
