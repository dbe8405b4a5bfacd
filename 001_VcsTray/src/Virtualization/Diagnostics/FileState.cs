using Google.Protobuf.Reflection;

namespace Virtualization.Diagnostics
{
    /// <summary>
    /// The FileState enum of diagnostics.proto, written out by hand like the messages beside it.
    /// </summary>
    public enum FileState
    {
        [OriginalName("Virtual")] Virtual = 0,
    }
}
