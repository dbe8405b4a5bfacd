/*
 * Carries one service call's first message, its RPC transaction and the task handling it.
 */
using Google.Protobuf.WellKnownTypes;
using System.Threading.Tasks;
using VcsTray.Vfs.AlnoVex.Shared;

namespace VcsTray.Vfs.AlnoVex
{
    class ServiceTransaction
    {
        public Task OngoingTask { get; set; }
        public Any FirstMessage { get; set; }
        public IRPCTransaction Tx { get; set; }
    }
}
