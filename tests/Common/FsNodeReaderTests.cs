/*
 * Checks that the Mac and Linux readers set ReadOnly from the owner write bit. It uses one file
 * with the default mode and one made readable and not writable for all. On Windows the test
 * returns at once and so passes.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;

using Codice.Client.Common;
using Codice.Client.Common.FsNodeReaders;
using Xunit;

namespace Codice.Tests.Common
{
    public class FsNodeReaderTests
    {
        [Fact]
        public void UnixReadersTakeReadOnlyFromTheOwnerWriteBit()
        {
            if (System.OperatingSystem.IsWindows())
                return;

            string dir = Directory.CreateTempSubdirectory().FullName;
            try
            {
                File.WriteAllText(Path.Combine(dir, "rw.txt"), "a");
                File.WriteAllText(Path.Combine(dir, "ro.txt"), "b");
                File.SetUnixFileMode(Path.Combine(dir, "ro.txt"),
                    UnixFileMode.UserRead | UnixFileMode.GroupRead | UnixFileMode.OtherRead);

                foreach (FsReader.IFsNodeReader reader in new FsReader.IFsNodeReader[] {
                    new MacFsNodeReader(), new LinuxFsNodeReader() })
                {
                    Dictionary<string, FsNode> nodes = reader.GetDirectoryChildren(dir)
                        .ToDictionary(n => n.Name);
                    Assert.True(nodes["ro.txt"].ReadOnly);
                    Assert.False(nodes["rw.txt"].ReadOnly);
                }
            }
            finally
            {
                // On Unix, removing the read-only file needs write permission only on the
                // directory, so the recursive delete succeeds.
                Directory.Delete(dir, true);
            }
        }
    }
}
