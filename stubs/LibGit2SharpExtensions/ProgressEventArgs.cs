// Stand-in: progress a remote reports while it sends a pack (the side-band text of the server),
// raised by RemoteConnection from the published LibGit2Sharp's fetch progress.
using PlasticClientCore;

namespace LibGit2Sharp
{
    public class ProgressEventArgs : System.EventArgs
    {
        public Channel Channel { get; private set; }
        public byte[] Data { get; private set; }

        public ProgressEventArgs(Channel channel, byte[] data)
        {
            Channel = channel;
            Data = data;
        }
    }
}
