/*
 * Picks one file-system node reader for the current platform, builds it on the first request, and
 * returns that same instance on later calls.
 */
using Codice.Utils;

namespace Codice.Client.Common.FsNodeReaders
{
    public static class DefaultFsNodeReader
    {
        public static FsReader.IFsNodeReader GetDefaultReader()
        {
            if (mDefaultReader == null)
                mDefaultReader = BuildDefaultReader();

            return mDefaultReader;
        }

        static FsReader.IFsNodeReader BuildDefaultReader()
        {
            if (PlatformIdentifier.IsWindows())
                return new WindowsFsNodeReader();

            if (PlatformIdentifier.IsMac())
                return new MacFsNodeReader();

            // Any platform that is neither Windows nor macOS falls through to the Linux reader.
            return new LinuxFsNodeReader();
        }

        static FsReader.IFsNodeReader mDefaultReader;
    }
}
