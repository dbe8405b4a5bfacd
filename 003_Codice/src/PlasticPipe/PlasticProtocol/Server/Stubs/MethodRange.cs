/*
 * An inclusive range of PlasticMethods codes, compared by enum order, that stubs use to claim
 * requests.
 */
using PlasticPipe.PlasticProtocol.Messages;

namespace PlasticPipe.PlasticProtocol.Server.Stubs
{
    public class MethodRange
    {
        public PlasticMethods Begin;
        public PlasticMethods End;

        public bool Contains(PlasticMethods method)
        {
            return Begin <= method && method <= End;
        }
    }
}
