/*
 * Picks a new client name and root folder under parentFolder from a fresh GUID. The folder uses
 * only the GUID's first four characters and is retried until no such directory exists, while the
 * name is namePrefix plus the whole GUID. The folder is not created here.
 */
using System;
using System.IO;
 
namespace Codice.Client.BaseCommands.Sync
{
    internal static class GetFreeP4ClientFolder
    {
        internal struct Result
        {
            internal readonly string ClientName;
            internal readonly string ClientRootPath;

            internal Result(string name, string rootPath)
            {
                ClientName = name;
                ClientRootPath = rootPath;
            }
        }

        internal static Result Get(string namePrefix, string parentFolder)
        {
            while (true)
            {
                string uniquePath = Guid.NewGuid().ToString();

                string candidateClientPath = Path.Combine(
                    parentFolder, uniquePath.Substring(0, 4));

                if (Directory.Exists(candidateClientPath))
                    continue;

                return new Result(
                    namePrefix + uniquePath, candidateClientPath);
            }
        }
    }
}
