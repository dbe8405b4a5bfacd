/*
 * Defines a constant of 3000 milliseconds for the default socket connection timeout.
 */
namespace PlasticPipe.Client
{
    public sealed class DefaultSocketConnectionTimeout
    {
        public const int Milliseconds = 3000;
    }
}
