using System.Threading;
using System.Threading.Tasks;

using Google.Protobuf;
using Google.Protobuf.WellKnownTypes;

namespace VcsTray.Vfs.AlnoVex.Shared
{
    /// <summary>
    /// One request/reply exchange over a transaction session: messages read in the order they
    /// arrive, and sends that end the exchange once a message goes out with continues false.
    /// </summary>
    public interface IRPCTransaction
    {
        bool HasCompleted { get; }

        Task<Any> ReadAsync(CancellationToken token);

        Task<bool> OutputAvailableAsync(CancellationToken token);

        Task SendAsync(
            IMessage message,
            bool continues = false,
            CancellationToken token = default(CancellationToken));
    }
}
