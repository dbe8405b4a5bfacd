/*
 * Runs three-way text merges through files in a per-instance temporary folder. Each test writes
 * base, source and destination, calls Automatic3WayMerge and reads the result file if one was
 * written. When the same line changed differently, the automatic merge reports false and writes no
 * result; ConflictMarkersMerge then writes a marked result. Other tests cover UTF-16 text and the
 * line ending given to a line inserted into a buffer, and Dispose deletes the folder after each
 * test.
 */
using System;
using System.IO;
using System.Text;

using Codice.CM.Client.Differences;
using Codice.CM.Client.Differences.Merge;
using Xunit;

namespace Codice.Tests.CM
{
    public class ThreeWayMergeTests : IDisposable
    {
        [Fact]
        public void ChangesInDifferentPlacesMergeAutomatically()
        {
            string result = Merge(
                "a\nb\nc\nd\ne\n",
                "a\nB\nc\nd\ne\n",
                "a\nb\nc\nd\nE\nf\n",
                out bool merged);

            Assert.True(merged);
            Assert.Equal("a\nB\nc\nd\nE\nf\n", result);
        }

        [Fact]
        public void TheSameChangeOnBothSidesIsTakenOnce()
        {
            // Both sides change b to X, and the source also appends d; the result holds X once and
            // keeps d.
            string result = Merge(
                "a\nb\nc\n", "a\nX\nc\nd\n", "a\nX\nc\n", out bool merged);

            Assert.True(merged);
            Assert.Equal("a\nX\nc\nd\n", result);
        }

        [Fact]
        public void DifferentChangesOfOneLineAreLeftToTheUserOrMarked()
        {
            string result = Merge("a\nb\nc\n", "a\nsrc\nc\n", "a\ndst\nc\n", out bool merged);

            Assert.False(merged);
            Assert.Null(result);

            // Forced resolution writes the conflict markers; each label follows its marker name,
            // as the asserted "destination: d" shows.
            bool hasConflicts = ConflictMarkersMerge.Merge(
                mBase, mSrc, mDst, mResult, ComparisonMethodTypes.NotIgnore,
                MergeResolutionType.Forced, new ConflictMarkersLabels("b", "s", "d"));

            string marked = File.ReadAllText(mResult);
            Assert.True(hasConflicts);
            // Destination text comes first, then the base after the ||||||| marker, then the
            // source after =======.
            Assert.StartsWith("a\n<<<<<<< destination: d", marked);
            Assert.Contains("\ndst\n||||||| base", marked);
            Assert.Contains("\nb\n=======\nsrc\n>>>>>>> source", marked);
            Assert.EndsWith("c\n", marked);
        }

        [Fact]
        public void Utf16CharactersHoldingAnEndOfLineByteStayInTheirLine()
        {
            // Encoding.Unicode is UTF-16 little-endian: U+010A is written as the bytes 0A 01 and
            // U+010D as 0D 01, so each of these characters holds a line-feed or carriage-return
            // byte that must not split its line.
            string result = Merge(
                "\u010Aa\nb\nc\u010D\n",
                "\u010Aa\nB\nc\u010D\n",
                "\u010Aa\nb\nc\u010D\nd\n",
                Encoding.Unicode, out bool merged);

            Assert.True(merged);
            Assert.Equal("\u010Aa\nB\nc\u010D\nd\n", result);
        }

        [Fact]
        public void ALineInsertedInABufferTakesThatBuffersLineEnding()
        {
            VirtualSpace unix = new VirtualSpace();
            unix.Content = Lines("a\n", "b\n");
            VirtualSpace dos = new VirtualSpace();
            dos.Content = Lines("x\r\n");

            // Inserting c at index 1 of a buffer whose lines end in \n gives the new line \n.
            unix.InsertLine(1, "c");

            Assert.Equal("c\n", unix.GetRawContent(1));
        }

        static TextFile Lines(params string[] lines)
        {
            TextFile result = new TextFile(Encoding.UTF8);
            foreach (string line in lines)
                result.AddLine(line);
            return result;
        }

        string Merge(string baseText, string srcText, string dstText, out bool merged)
        {
            return Merge(baseText, srcText, dstText, new UTF8Encoding(false), out merged);
        }

        string Merge(
            string baseText, string srcText, string dstText, Encoding encoding, out bool merged)
        {
            File.WriteAllText(mBase, baseText, encoding);
            File.WriteAllText(mSrc, srcText, encoding);
            File.WriteAllText(mDst, dstText, encoding);

            merged = Automatic3WayMerge.Merge(
                mBase, mSrc, mDst, mResult, ComparisonMethodTypes.NotIgnore);

            // Gives null when the merge wrote no result file, as the conflicting case asserts.
            return File.Exists(mResult) ? File.ReadAllText(mResult) : null;
        }

        public void Dispose()
        {
            // The recursive delete removes the four files together with the folder.
            Directory.Delete(mDir, true);
        }

        /// <summary>
        /// Created once per test instance, since xUnit makes a new instance for each test; the
        /// properties below derive the four file paths from it.
        /// </summary>
        readonly string mDir = Directory.CreateTempSubdirectory("merge").FullName;
        string mBase { get { return Path.Combine(mDir, "base.txt"); } }
        string mSrc { get { return Path.Combine(mDir, "src.txt"); } }
        string mDst { get { return Path.Combine(mDir, "dst.txt"); } }
        string mResult { get { return Path.Combine(mDir, "result.txt"); } }
    }
}
