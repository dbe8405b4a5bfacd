/*
 * Holds the directory and the two file paths of one cached preview and offers small disk helpers
 * around them. CreateOnDisk prepares the directory before writing, and IsValid checks that both
 * files exist. Equality and hashing use only the two file paths.
 */
using System.IO;

namespace ImagesGui.ItemPreview.DataStore
{
    public class PreviewSpec
    {
        public string PreviewDataDir { get; private set; }
        public string PreviewLocation { get; private set; }
        public string PropertiesLocation { get; private set; }

        public PreviewSpec(string previewDataDir, string previewFileName, string propertiesFileName)
        {
            PreviewDataDir = previewDataDir;
            PreviewLocation = Path.Combine(previewDataDir, previewFileName);
            PropertiesLocation = Path.Combine(previewDataDir, propertiesFileName);
        }

        public void CreateOnDisk()
        {
            // Directory.CreateDirectory also creates missing parent folders and does nothing if
            // the folder already exists.
            Directory.CreateDirectory(PreviewDataDir);
        }

        public bool IsValid()
        {
            // A spec counts as valid only when both the image and its properties file are present;
            // either one alone is not enough.
            return File.Exists(PreviewLocation) && File.Exists(PropertiesLocation);
        }

        public override bool Equals(object obj)
        {
            // PreviewDataDir is left out of the comparison because both locations are built from
            // it.
            if (obj is PreviewSpec)
            {
                PreviewSpec previewIdentifier = (PreviewSpec)obj;

                return previewIdentifier.PreviewLocation == this.PreviewLocation &&
                       previewIdentifier.PropertiesLocation == this.PropertiesLocation;
            }
            else
                return false;
        }

        public override int GetHashCode()
        {
            // Concatenation keeps the hash consistent with Equals: equal path pairs always give
            // the same string.
            return (PreviewLocation + PropertiesLocation).GetHashCode();
        }
    }
}
