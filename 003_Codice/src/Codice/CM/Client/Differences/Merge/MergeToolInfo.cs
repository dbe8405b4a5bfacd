using System.IO;
using System.Text;

namespace Codice.CM.Client.Differences.Merge
{
    /// <summary>
    /// What the merge tool is asked to do: the three contributors, how to compare them, whether
    /// to resolve without asking, and where the result and the merge summary go.
    /// </summary>
    public class MergeToolInfo
    {
        public MergeFileInfo Base;
        public MergeFileInfo Left;
        public MergeFileInfo Right;

        public bool Automatic;
        public bool SilentMode;
        public ComparisonMethodTypes ComparisonMethod;
        public MergeResolutionType MergeResolutionType;

        public string ResultFile;
        public Encoding ResultEncoding;
        public string MergeInfoOutput;

        public bool IsTextModeOnlyDiff;
        public bool DeleteLeftFile;
        public bool DeleteRightFile;

        /// <summary>
        /// The extension of the right contributor's file, e.g. ".cs".
        /// </summary>
        public string GetFileExtension()
        {
            if (Right == null || string.IsNullOrEmpty(Right.FileName))
                return string.Empty;

            return Path.GetExtension(Right.FileName);
        }
    }
}
