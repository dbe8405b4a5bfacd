/*
 * String helpers for slash-separated repository paths used during merges: splitting a path into
 * parent and name, joining paths, testing containment, and replaying a list of moves on a path.
 * ApplyMoveOperationsOnPath works through the moves in repeated passes. It rewrites the path
 * prefix whenever the path lies at or under a move's source, and stops once a pass rewrites
 * nothing. Within a pass, each move's own paths are first mapped back through the moves already
 * handled in that pass.
 */
using System;
using System.Collections.Generic;

namespace Codice.CM.Common.Merge
{
    public class MergePathOperations
    {
        public static string GetName(string cmPath)
        {
            return GetName(cmPath, "/");
        }

        /// <summary>
        /// Returns the text after the last occurrence of the separator's first character: "/a/b"
        /// gives "b"; null, empty and the bare separator give empty; a path without the separator
        /// is returned whole.
        /// </summary>
        public static string GetName(string path, string separator)
        {
            if ((object)path == null || path == string.Empty)
                return string.Empty;

            if (path == separator)
                return string.Empty;

            string extractedName = path.Substring(path.LastIndexOf(separator[0]) + 1);
            return extractedName;
        }

        public static string GetParent(string cmPath)
        {
            return GetParent(cmPath, "/");
        }

        /// <summary>
        /// "/a/b" gives "/a", "/a" gives the separator because the last one is at index 0, and the
        /// separator gives itself. Any other path must contain the separator; with none,
        /// LastIndexOf returns -1 and Substring throws.
        /// </summary>
        public static string GetParent(string path, string separator)
        {
            if ((object)path == null || path == string.Empty)
                return string.Empty;

            if (path == separator)
                return path;

            int lastIndex = path.LastIndexOf(separator[0]);
            if (lastIndex == 0)
                return separator;

            return path.Substring(0, lastIndex);
        }

        public static string CombineCmPath(string path1, string path2)
        {
            return CombinePath(path1, path2, "/");
        }

        /// <summary>
        /// Avoids a doubled separator at the root: "/" and "b" give "/b", while "/a" and "b" give
        /// "/a/b".
        /// </summary>
        public static string CombinePath(string path1, string path2, string separator)
        {
            if (path1 == separator)
            {
                return path1 + path2;
            }

            return path1 + separator + path2;
        }

        public static bool IsInsidePathOrSamePath(string path, string folder)
        {
            if (path == folder)
                return true;

            return IsInsidePath(path, folder);
        }

        /// <summary>
        /// Appending the slash keeps siblings with a shared prefix apart: "/ab" is not inside "/a",
        /// and "/a" is not inside itself.
        /// </summary>
        public static bool IsInsidePath(string path, string folder)
        {
            folder = GetPathWithSlash(folder);
            return path.StartsWith(folder, StringComparison.Ordinal);
        }

        public static string ApplyMoveOperationsOnPath(string path,
            List<DiffMoved> movedList)
        {
            return ProcessMoveOperationsOnPath(path, movedList, null, true);
        }

        public static string RenameItem(string cmPath, string newName)
        {
            if (cmPath == "/")
                return cmPath;

            string parent = GetParent(cmPath);

            return CombineCmPath(parent, newName);
        }

        internal static string GetPathWithSlash(string path)
        {
            if (path.EndsWith("/", StringComparison.Ordinal))
                return path;

            return path + "/";
        }

        internal static DiffMoved CreateMoveOperation(
            string srcPath, long srcParentItemId, string dstPath,
            long dstParentItemId, RevisionInfo revInfo, int itemFSProtection)
        {
            return new DiffMoved(revInfo, itemFSProtection, srcPath,
                srcParentItemId, dstPath, dstParentItemId);
        }

        /// <summary>
        /// Builds a move from the difference's current path to the renamed path in the same folder,
        /// so both ends get the difference's parent id, revision and protection.
        /// </summary>
        internal static DiffMoved RenameDestination(Difference diffOp, string newName)
        {
            string dstPath = diffOp.Path;
            string renamedDstPath = RenameItem(dstPath, newName);

            return CreateMoveOperation(dstPath, diffOp.ParentItemId, renamedDstPath,
                diffOp.ParentItemId, diffOp.RevInfo, diffOp.ItemFSProtection);
        }

        /// <summary>
        /// bApply true maps paths from source to destination, and false maps them from destination
        /// to source. Works on a copy, so removing handled moves leaves movedList unchanged. Each
        /// pass either removes at least one move or ends the loop, so there are at most as many
        /// passes as moves.
        /// </summary>
        static string ProcessMoveOperationsOnPath(string path,
            List<DiffMoved> movedList, string filter, bool bApply)
        {
            List<DiffMoved> movedOperations = new List<DiffMoved>(movedList);
            List<DiffMoved> processedMoves;

            do
            {
                processedMoves = new List<DiffMoved>();
                List<DiffMoved> movedAlreadyProcessed = new List<DiffMoved>();

                foreach (DiffMoved move in movedOperations)
                {
                    if (DiscardRename(move, processedMoves))
                        continue;

                    string srcPath = ApplyPreviousMoves(move.SrcPath, movedAlreadyProcessed);
                    string dstPath = ApplyPreviousMoves(move.DstPath, movedAlreadyProcessed);

                    if (filter != null)
                    {
                        if (!IsInsidePathOrSamePath(filter, srcPath))
                            continue;
                    }

                    string currentPath = bApply ? srcPath : dstPath;
                    // Example: for path "/a/f" and a move from "/a" to "/b", "/a/f" is under "/a",
                    // so the prefix is swapped and the path becomes "/b/f".
                    if (!IsInsidePathOrSamePath(path, currentPath))
                        continue;

                    if (bApply)
                    {
                        path = ProcessMovedOnPath(path, srcPath, dstPath);
                    }
                    else
                    {
                        path = ProcessMovedOnPath(path, dstPath, srcPath);
                    }

                    processedMoves.Add(move);
                    movedAlreadyProcessed.Add(move);
                }

                foreach (DiffMoved move in processedMoves)
                    movedOperations.Remove(move);

            } while (processedMoves.Count > 0);

            return path;
        }

        /// <summary>
        /// Maps the path back through every move already handled in this pass, one at a time in the
        /// order handled, each through a single-move call with bApply false.
        /// </summary>
        static string ApplyPreviousMoves(string path, List<DiffMoved> movedProcessed)
        {
            foreach (DiffMoved move in movedProcessed)
            {
                List<DiffMoved> singleMove = new List<DiffMoved>(1);
                singleMove.Add(move);

                path = ProcessMoveOperationsOnPath(path, singleMove, null, false);
            }

            return path;
        }

        /// <summary>
        /// A move is skipped when a move already handled in this pass has the same item id and both
        /// are renames within their own parent. The skipped move is added to processed, so it is
        /// also removed from the list and not tried again.
        /// </summary>
        static bool DiscardRename(
            DiffMoved move, List<DiffMoved> processed)
        {
            foreach (DiffMoved processedMove in processed)
            {
                if (!move.ItemId.Equals(processedMove.ItemId))
                    continue;

                string moveSrcParent = GetParent(move.SrcPath);
                string moveDstParent = GetParent(move.DstPath);

                if (moveSrcParent != moveDstParent)
                    continue;

                string srcParent = GetParent(processedMove.SrcPath);
                string dstParent = GetParent(processedMove.DstPath);

                if (srcParent != dstParent)
                    continue;

                processed.Add(move);
                return true;
            }

            return false;
        }

        /// <summary>
        /// The caller has checked that path is at or under oldPath, so cutting off oldPath's length
        /// leaves the remainder. With "/a" moving to "/b", "/a/f" gives "/b/f" and "/a" gives "/b".
        /// </summary>
        static string ProcessMovedOnPath(string path, string oldPath, string newPath)
        {
            if (path == "/")
                return path;

            path = path.Substring(oldPath.Length);

            return newPath + path;
        }
    }
}
