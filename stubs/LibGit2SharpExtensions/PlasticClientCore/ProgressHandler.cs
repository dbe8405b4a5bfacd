// Stand-in: the handler of a RemoteConnection's Progress event.
using LibGit2Sharp;

namespace PlasticClientCore
{
    public delegate void ProgressHandler(object sender, ProgressEventArgs args);
}
