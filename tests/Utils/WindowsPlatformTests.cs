/*
 * Checks GetRealPathOnDisk against a temporary directory tree. The parts of a path that exist take
 * the casing stored on disk, and the parts that do not exist are kept as they were asked.
 */
using System;
using System.IO;

using Codice.Utils;
using Xunit;

namespace Codice.Tests.Utils
{
    public class WindowsPlatformTests : IDisposable
    {
        /// <summary>
        /// A unique root for each test instance; Dispose deletes it recursively.
        /// </summary>
        readonly string mRoot = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());

        [Fact]
        public void RealPathTakesTheNamesOnDiskAndKeepsWhatDoesNotExist()
        {
            Directory.CreateDirectory(Path.Combine(mRoot, "Src", "Lib"));

            string asked = Path.Combine(mRoot, "src", "LIB", "new.txt");

            // src and LIB take the disk's casing, Src and Lib, while the missing new.txt is kept
            // as given.
            Assert.Equal(Path.Combine(mRoot, "Src", "Lib", "new.txt"),
                WindowsPlatform.GetRealPathOnDisk(asked, false));
            // With true, the last element is kept as asked even though Lib exists, so only Src is
            // corrected.
            Assert.Equal(Path.Combine(mRoot, "Src", "LIB"),
                WindowsPlatform.GetRealPathOnDisk(Path.Combine(mRoot, "src", "LIB"), true));
        }

        public void Dispose()
        {
            Directory.Delete(mRoot, true);
        }
    }
}
