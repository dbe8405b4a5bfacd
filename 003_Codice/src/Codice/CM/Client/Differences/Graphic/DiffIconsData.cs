/*
 * Pairs a file extension with the comparison method in use; a default instance has a null
 * extension.
 */
using Codice.CM.Client.Differences.Graphic;

namespace Codice.CM.Client.Differences.Graphic
{
    public struct DiffIconsData
    {
        public string Extension;
        public ComparisonMethodTypes ComparisonMethod;

        public DiffIconsData(string extension, ComparisonMethodTypes comparisonMethod)
        {
            this.Extension = extension;
            this.ComparisonMethod = comparisonMethod;
        }
    }
}
