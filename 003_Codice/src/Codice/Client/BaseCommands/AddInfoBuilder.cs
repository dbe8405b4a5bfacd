using System;
using System.Collections.Generic;

using Codice.Client.BaseCommands.Config;
using Codice.Client.Commands;
using Codice.Client.Common;
using Codice.CM.Common;

namespace Codice.Client.BaseCommands
{
    /// <summary>
    /// Builds what the operations handler adds: one item per path, named by the path, and with a
    /// recursive add its children, named by their own names. The kind, protection and file type
    /// of each item come from the attributes checker, the disk when none is set.
    /// </summary>
    public class AddInfoBuilder
    {
        public ICheckItemAttributes ItemAttributesChecker { get; set; }

        /// <summary>
        /// A path that fails is recorded in errors when the options say to ignore failures; else
        /// the failure stops the whole build.
        /// </summary>
        public List<AddInfo> BuildAddInfos(
            List<string> paths, AddOptions options, List<ItemError> errors)
        {
            List<AddInfo> result = new List<AddInfo>(paths.Count);

            foreach (string path in paths)
            {
                try
                {
                    result.Add(BuildAddInfo(path, options));
                }
                catch (Exception e)
                {
                    if (!options.IgnoreFailed)
                        throw;

                    errors.Add(new ItemError(path, e));
                }
            }

            return result;
        }

        /// <summary>
        /// Files are binary or text as the file types say, looking into the content only when
        /// bUseFileTypePredictor is set.
        /// </summary>
        public AddInfo CreateAddInfo(
            string path,
            string name,
            int itemFsProtection,
            bool bIsDirectory,
            bool bIsSymlink,
            bool bUseFileTypePredictor)
        {
            if (bIsSymlink)
            {
                return new AddInfo(name, EnumItemType.enSymLink,
                    itemFsProtection, EnumRevisionType.enSymLink);
            }

            if (bIsDirectory)
            {
                return new AddInfo(name, EnumItemType.enDirectory,
                    itemFsProtection, EnumRevisionType.enDirectory);
            }

            EnumRevisionType fileType = GetChecker().IsBinary(path, bUseFileTypePredictor) ?
                EnumRevisionType.enBinaryFile : EnumRevisionType.enTextFile;

            return new AddInfo(name, EnumItemType.enFile, itemFsProtection, fileType);
        }

        AddInfo BuildAddInfo(string path, AddOptions options)
        {
            ICheckItemAttributes checker = GetChecker();

            bool bIsSymlink = checker.IsSymlink(path);
            bool bIsDirectory = !bIsSymlink && checker.IsDirectory(path);

            if (!bIsSymlink && !bIsDirectory && !System.IO.File.Exists(path) && IsDiskChecker())
                throw new CmClientException("CMD_GENERIC_ITEMDOESNOTEXIST", path);

            AddInfo result = CreateAddInfo(
                path,
                path,
                checker.GetItemFSProtection(path, bIsDirectory),
                bIsDirectory,
                bIsSymlink,
                !options.SkipFileTypeContentCheck);

            if (bIsDirectory && options.Recurse)
                AddChildren(result, path, options);

            return result;
        }

        /// <summary>
        /// The children come from the disk; the ignored ones are left out when the options say
        /// so, and the workspace metadata directory always is.
        /// </summary>
        void AddChildren(AddInfo parent, string directory, AddOptions options)
        {
            ICheckItemAttributes checker = GetChecker();

            foreach (FsNode node in GetFsReader().GetNodes(directory))
            {
                string childPath = checker.PathCombine(directory, node.Name);

                if (IsExcluded(childPath, node, options))
                    continue;

                bool bIsDirectory = node.IsDir && !node.IsSymlink;

                AddInfo child = CreateAddInfo(
                    childPath,
                    node.Name,
                    checker.GetItemFSProtection(node),
                    bIsDirectory,
                    node.IsSymlink,
                    !options.SkipFileTypeContentCheck);

                parent.Add(child);

                if (bIsDirectory)
                    AddChildren(child, childPath, options);
            }
        }

        bool IsExcluded(string path, FsNode node, AddOptions options)
        {
            if (node.IsDir && PathHelper.IsSamePath(
                    node.Name, ClientConfig.Get().GetWkConfigDir()))
                return true;

            if (!options.SkipIgnored)
                return false;

            if (mIgnoredFilter == null)
                mIgnoredFilter = new IgnoredFilesFilter(GlobalConfig.Instance, true);

            return mIgnoredFilter.IsIgnored(path);
        }

        ICheckItemAttributes GetChecker()
        {
            if (ItemAttributesChecker == null)
            {
                ItemAttributesChecker = new DiskItemAttributesChecker(
                    new FileTypeChecker(true));
                mbIsDiskChecker = true;
            }

            return ItemAttributesChecker;
        }

        bool IsDiskChecker()
        {
            return mbIsDiskChecker;
        }

        FsReader GetFsReader()
        {
            if (mFsReader == null)
                mFsReader = new FsReader();

            return mFsReader;
        }

        bool mbIsDiskChecker;
        FsReader mFsReader;
        IgnoredFilesFilter mIgnoredFilter;
    }
}
