/*
 * Translates a list of foreign changes into Plastic commit change entries. File additions, copies,
 * branches and content changes become ModifiedContent carrying the path and protection bits. File
 * and directory deletions become Deleted, and file and directory moves become Renamed with source
 * and destination paths. Directory additions, copies, branches and unknown types add nothing, and
 * the collected list is ordered with DependenciesSorter before it is returned.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using static Codice.Client.BaseCommands.Import.Commit;
using Codice.Foreign;
namespace Codice.Client.BaseCommands.Sync
{
    internal static class ForeignChangesConverter
    {
        internal static List<Change> ConvertForeignToPlasticChanges(IList changes)
        {
            List<Change> result = new List<Change>();

            // The non-generic list is cast element by element to ForeignChange by the foreach, so
            // an element of any other type throws InvalidCastException.
            foreach (ForeignChange change in changes)
            {
                switch (change.Type)
                {
                    case ForeignChangeType.AddDirectory:
                        // directories will be deduced from the paths
                        break;

                    case ForeignChangeType.CopyDirectory:
                    case ForeignChangeType.BranchDirectory:
                        // not managing directory branches / copies
                        break;

                    case ForeignChangeType.AddFile:
                        result.Add(new ModifiedContent
                        {
                            Chmod = change.FsProtection,
                            Path = change.Path
                        });
                        break;

                    case ForeignChangeType.CopyFile:
                    case ForeignChangeType.BranchFile:
                        result.Add(new ModifiedContent
                        {
                            Chmod = change.FsProtection,
                            Path = change.Path
                        });
                        break;

                    case ForeignChangeType.DeleteFile:
                    case ForeignChangeType.DeleteDirectory:
                        result.Add(new Deleted() { Path = change.Path });
                        break;

                    case ForeignChangeType.Change:
                        result.Add(new ModifiedContent
                        {
                            Chmod = change.FsProtection,
                            Path = change.Path
                        });
                        break;

                    case ForeignChangeType.MoveFile:
                    case ForeignChangeType.MoveDirectory:
                        // Move entries need both ends of the move, which only the
                        // ForeignChangeMove subtype carries, unlike the single Path used by the
                        // other cases.
                        ForeignChangeMove foreignChangeMove = change as ForeignChangeMove;
                        result.Add(new Renamed()
                        {
                            SrcPath = foreignChangeMove.SourcePath,
                            DstPath = foreignChangeMove.DestinationPath
                        });
                        break;

                    case ForeignChangeType.Unknown:
                    default:
                        break;
                }
            }

            // Sorting runs once, after every entry is collected, so the input order is not kept;
            // the resulting order comes entirely from DependenciesSorter.
            result.Sort(new DependenciesSorter());

            return result;
        }
    }
}
