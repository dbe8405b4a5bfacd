// Stand-in: the objects of one downloaded pack (given by its .idx file), looked up by id and
// type. The pack is put into a throwaway bare repository of the published LibGit2Sharp, which
// reads it.
using System;
using System.IO;

namespace LibGit2Sharp
{
    public class PackDatabase : IDisposable
    {
        public PackDatabase(string indexFile)
        {
            mRepositoryPath = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
            Repository.Init(mRepositoryPath, true);

            string packFolder = Path.Combine(mRepositoryPath, "objects", "pack");
            string packFile = Path.ChangeExtension(indexFile, ".pack");
            File.Copy(indexFile, Path.Combine(packFolder, Path.GetFileName(indexFile)));
            File.Copy(packFile, Path.Combine(packFolder, Path.GetFileName(packFile)));

            mRepository = new Repository(mRepositoryPath);
        }

        /// <summary>
        /// Null when the pack holds no object of that id and type.
        /// </summary>
        public GitObject Lookup(ObjectId id, GitObjectType type)
        {
            return mRepository.Lookup(id, GitObjectExtensions.ToObjectType(type));
        }

        public bool Contains(ObjectId id)
        {
            return mRepository.ObjectDatabase.Contains(id);
        }

        public void Dispose()
        {
            mRepository.Dispose();

            try
            {
                DeleteFolder(mRepositoryPath);
            }
            catch (IOException)
            {
            }
            catch (UnauthorizedAccessException)
            {
            }
        }

        internal static void DeleteFolder(string path)
        {
            // Pack files are read-only: clear the flag before deleting.
            foreach (string file in Directory.GetFiles(path, "*", SearchOption.AllDirectories))
                File.SetAttributes(file, FileAttributes.Normal);

            Directory.Delete(path, true);
        }

        readonly string mRepositoryPath;
        readonly Repository mRepository;
    }
}
