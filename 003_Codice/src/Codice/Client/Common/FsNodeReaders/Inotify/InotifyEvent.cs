/*
 * Holds one decoded inotify event: watch descriptor, move-pairing cookie, mask and optional name;
 * Default is the empty instance returned when lookups fail.
 */
namespace Codice.Client.Common.FsNodeReaders.Inotify
{
    internal struct InotifyEvent
    {
        public int WatchDescriptor;
        public uint Cookie;
        public InotifyMask Mask;
        public string Name;

        public static readonly InotifyEvent Default = new InotifyEvent();

        public override string ToString()
        {
            return string.Format(
                "[Descriptor: {0} Mask: {1} Name: {2}]", WatchDescriptor, Mask, Name);
        }
    }
}
