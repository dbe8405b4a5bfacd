/*
 * Option flags for an add operation, grouped in one mutable object. Every flag defaults to false
 * and FileTypesFile defaults to null.
 */
namespace Codice.Client.Commands
{
    public class AddOptions
    {
        public bool CheckoutParent;
        public bool Recurse;
        public bool NeedCheckPlatformPath;
        public bool AddPrivateParents;
        public string FileTypesFile;
        public bool SkipUnderModifiableXlinkCheck;
        public bool IgnoreFailed;
        public bool SkipFileTypeContentCheck;
        public bool SearchForPrivatePaths;
        public bool SkipIgnored;
        public bool HandleMetaFiles;
    }
}
