using System.Threading;
using System.Threading.Tasks;

namespace VcsTray.Vfs.AlnoVex.Shared
{
    /// <summary>
    /// Only creating a transaction takes a cancellation token; connecting does not.
    /// </summary>
    public interface ITransactionClient
    {
        ConnectionState State { get; }

        Task ConnectAsync(string host, int port);

        Task<IRPCTransaction> CreateTransactionAsync(CancellationToken token);

        void Disconnect();
    }
}
