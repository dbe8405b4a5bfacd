// Stand-in for the UDT engine's send and receive queues, UDP channel and timer, which the first
// commit does not have. UdtSocket carries the connections over TCP in place of that engine, so
// these hold nothing; they are the types that Multiplexer, the engine's record of a UDP port,
// names.
namespace PlasticPipe.Udt.Internal
{
    class SndQueue
    {
    }

    class RcvQueue
    {
    }

    class Channel
    {
    }

    class Timer
    {
    }
}
