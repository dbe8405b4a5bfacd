/*
 * Writes the property text of two images to separate temporary files and packs their paths and
 * display names into a DiffViewerData, so a file-based diff viewer can compare them.
 * CleanTempFiles deletes those files and must be called with the same object once the viewer no
 * longer needs them.
 */
using System.IO;

using Codice.CM.Client.Differences.Graphic;

namespace ImagesGui.ImageDiff
{
    public static class ImagesPropertiesDiff
    {
        public static DiffViewerData GetPropertiesDiff(
            string leftImageProperties, 
            string rightImageProperties,
            string leftSymbolicName, 
            string rightSymbolicName)
        {
            DiffViewerData propertiesDiff = new DiffViewerData();
            propertiesDiff.Left.File = WriteProperties(leftImageProperties);
            propertiesDiff.Left.SymbolicName = leftSymbolicName;
            propertiesDiff.Right.File = WriteProperties(rightImageProperties);
            propertiesDiff.Right.SymbolicName = rightSymbolicName;

            return propertiesDiff;
        }

        /// <summary>
        /// File.Delete does not fail when a file is already gone, so calling this twice is
        /// harmless.
        /// </summary>
        public static void CleanTempFiles(DiffViewerData propertiesDiff)
        {
            File.Delete(propertiesDiff.Left.File);
            File.Delete(propertiesDiff.Right.File);
        }

        static string WriteProperties(string imageProperties)
        {
            // GetRandomFileName only builds a name. The file is created or overwritten by the
            // write below.
            string tmpFile = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());

            File.WriteAllText(tmpFile, imageProperties);

            return tmpFile;
        }
    }
}
