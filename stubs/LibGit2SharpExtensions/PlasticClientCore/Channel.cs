// Stand-in: the side-band channels of the git protocol.
namespace PlasticClientCore
{
    public enum Channel
    {
        Data = 1,
        SideBand = 2,
        Error = 3
    }
}
