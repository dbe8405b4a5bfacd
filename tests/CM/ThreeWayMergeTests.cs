using System;
using System.IO;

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

            bool hasConflicts = ConflictMarkersMerge.Merge(
                mBase, mSrc, mDst, mResult, ComparisonMethodTypes.NotIgnore,
                MergeResolutionType.Forced, new ConflictMarkersLabels("b", "s", "d"));

            string marked = File.ReadAllText(mResult);
            Assert.True(hasConflicts);
            Assert.StartsWith("a\n<<<<<<< destination: d", marked);
            Assert.Contains("\ndst\n||||||| base", marked);
            Assert.Contains("\nb\n=======\nsrc\n>>>>>>> source", marked);
            Assert.EndsWith("c\n", marked);
        }

        string Merge(string baseText, string srcText, string dstText, out bool merged)
        {
            File.WriteAllText(mBase, baseText);
            File.WriteAllText(mSrc, srcText);
            File.WriteAllText(mDst, dstText);

            merged = Automatic3WayMerge.Merge(
                mBase, mSrc, mDst, mResult, ComparisonMethodTypes.NotIgnore);

            return File.Exists(mResult) ? File.ReadAllText(mResult) : null;
        }

        public void Dispose()
        {
            Directory.Delete(mDir, true);
        }

        readonly string mDir = Directory.CreateTempSubdirectory("merge").FullName;
        string mBase { get { return Path.Combine(mDir, "base.txt"); } }
        string mSrc { get { return Path.Combine(mDir, "src.txt"); } }
        string mDst { get { return Path.Combine(mDir, "dst.txt"); } }
        string mResult { get { return Path.Combine(mDir, "result.txt"); } }
    }
}
