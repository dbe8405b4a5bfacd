/*
 * Builds a unique path in the system temp folder from a new GUID and the extension of the given
 * name, for example "photo.jpg" becomes "<temp>\<guid>.jpg".
 */
using System;
using System.IO;

namespace ImagesGui.ItemPreview.Descriptors
{
    public class TmpFileName
    {
        public static string GenerateTmpFileName(string name)
        {
            string extension = Path.GetExtension(name);
            string fileName = Guid.NewGuid().ToString() + extension;

            return Path.Combine(Path.GetTempPath(), fileName);
        }
    }
}
