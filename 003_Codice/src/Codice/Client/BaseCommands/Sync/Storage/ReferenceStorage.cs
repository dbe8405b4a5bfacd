/*
 * Keeps a map from an object id to a foreign reference name plus a changeset id. The map is
 * persisted in "reference.mapping.conf", one "id:csetId:name" line per entry. Initialize loads the
 * file into the map, and a later line for the same id overwrites an earlier one. SaveMapping
 * updates the map first. It then appends one line for a new id, or rewrites the whole file when
 * the id was already mapped. Ids are narrowed to int for use as keys.
 */
using System;
using System.IO;
using System.Collections.Generic;

namespace Codice.Client.BaseCommands.Sync.Storage
{
    public class ReferenceStorage
    {
        /// <summary>
        /// One parsed line of the mapping file.
        /// </summary>
        public struct Entry
        {
            public readonly int Id;
            public readonly int CsetId;
            public readonly string Name;

            internal Entry(int id, int csetId, string name)
            {
                Id = id;
                CsetId = csetId;
                Name = name;
            }
        }

        public static ReferenceStorage BuildForTesting()
        {
            return new ReferenceStorage();
        }

        /// <summary>
        /// Blank or whitespace-only lines are skipped. A malformed line throws out of TryParseLine,
        /// and the using block still disposes the reader.
        /// </summary>
        public static List<Entry> Read(string file)
        {
            List<Entry> entries = new List<Entry>();

            using (StreamReader reader = StreamBuilder.BuildStreamReader(file))
            {
                string line;
                while ((line = reader.ReadLine()) != null)
                {
                    Entry entry;
                    if (!TryParseLine(line, out entry))
                        continue;

                    entries.Add(entry);
                }
            }
            return entries;
        }

        /// <summary>
        /// Only the file path is set here; nothing is read until Initialize.
        /// </summary>
        internal ReferenceStorage(string folder)
        {
            mFilePath = Path.Combine(folder, STORAGE_FILE);
        }

        /// <summary>
        /// Writes only to the in-memory map, never to the file; Dictionary.Add throws
        /// ArgumentException if the id is already present.
        /// </summary>
        public void AddMappingForTesting(long brId, long lastSyncCsetId, string foreignRef)
        {
            mForeignReferences.Add((int)brId, new TranslatedForeignReference(foreignRef, lastSyncCsetId));
        }

        /// <summary>
        /// A missing file leaves the map empty rather than failing.
        /// </summary>
        internal void Initialize()
        {
            if (!File.Exists(mFilePath))
                return;

            List<Entry> entries = Read(mFilePath);

            // CacheMapping assigns through the indexer, so if the file holds two lines for one id,
            // the last one wins.
            foreach (Entry entry in entries)
                CacheMapping(entry.Id, entry.Name, entry.CsetId);
        }

        internal TranslatedForeignReference GetMapping(long objId)
        {
            TranslatedForeignReference result;
            if (TryGetMapping(objId, out result))
                return result;

            return null;
        }

        /// <summary>
        /// The id is cast to int, matching the narrowing used when entries are cached.
        /// </summary>
        internal bool TryGetMapping(long objId, out TranslatedForeignReference result)
        {
            return mForeignReferences.TryGetValue((int)objId, out result);
        }

        /// <summary>
        /// One changeset id per reference, in map order; references pointing at the same changeset
        /// yield duplicates.
        /// </summary>
        internal List<long> GetAllReferencedChangesets()
        {
            List<long> result = new List<long>(mForeignReferences.Count);

            foreach (TranslatedForeignReference translatedForeignReference in mForeignReferences.Values)
                result.Add(translatedForeignReference.CsetId);

            return result;
        }

        internal List<long> GetAllReferencePlasticIds()
        {
            List<long> result = new List<long>(mForeignReferences.Count);

            foreach (int id in mForeignReferences.Keys)
                result.Add(id);

            return result;
        }

        internal void SaveMapping(long objId, string foreignName, long csetId)
        {
            // This must be read before CacheMapping, because after caching the key is always
            // present.
            bool isMappedYet = mForeignReferences.ContainsKey((int)objId);

            CacheMapping(objId, foreignName, csetId);

            // A new id only needs one appended line. For an existing id the old line is still in
            // the file, so the whole file is rewritten from the map to replace it. Example: saving
            // id 5 once appends "5:12:main"; saving id 5 again rewrites every line.
            if (!isMappedYet)
            {
                WriteNewMapping(objId, foreignName, csetId);
                return;
            }

            WriteAllMappings();
        }

        private void WriteNewMapping(long objId, string foreignName, long csetId)
        {
            // The name is written last so that it may itself contain ':'; the parser takes
            // everything after the second separator as the name.
            using (StreamWriter writer = StreamBuilder.BuildAppendedStreamWriter(mFilePath))
                writer.WriteLine(string.Concat(objId, SEPARATOR, csetId, SEPARATOR, foreignName));
        }

        private void WriteAllMappings()
        {
            using (StreamWriter writer = StreamBuilder.BuildOverwrittenStreamWriter(mFilePath))
            {
                foreach (KeyValuePair<int, TranslatedForeignReference> kpPair in mForeignReferences)
                {
                    writer.WriteLine(string.Concat(kpPair.Key, SEPARATOR, kpPair.Value.CsetId, SEPARATOR, kpPair.Value.Reference));
                }
            }
        }

        private void CacheMapping(long objId, string foreignName, long csetId)
        {
            TranslatedForeignReference foreingRef = new TranslatedForeignReference(foreignName, csetId);
            mForeignReferences[(int)objId] = foreingRef;
        }

        static bool TryParseLine(string line, out Entry result)
        {
            result = new Entry(-1, -1, string.Empty);

            if (line == null)
                return false;

            // Trimming the whole line also strips leading and trailing whitespace from the name.
            line = line.Trim();

            if (line == string.Empty)
                return false;

            // Id:CsetId:Name
            // numeric:numeric:text

            // First segment to fetch the Id
            int firstIndexOfSeparator = line.IndexOf(SEPARATOR);

            // A line with no ':' or ending in its first ':' (such as "5" or "5:") throws rather
            // than being skipped.
            if ((firstIndexOfSeparator == -1) || (firstIndexOfSeparator == (line.Length -1)))
                throw WrongFormatExceptionBuilder.BuildException(STORAGE_FILE, line);

            int id;
            if (!int.TryParse(line.Substring(0, firstIndexOfSeparator), out id))
                throw WrongFormatExceptionBuilder.BuildException(STORAGE_FILE, line);

            // Second segment to fetch the CsetId
            int firstOrgIndexOfSeparator = firstIndexOfSeparator;
            // The search for the second separator starts after the first, so the csetId is the
            // text between them.
            firstIndexOfSeparator = line.IndexOf(SEPARATOR, firstIndexOfSeparator + 1);

            if ((firstIndexOfSeparator == -1) || (firstIndexOfSeparator == (line.Length - 1)))
                throw WrongFormatExceptionBuilder.BuildException(STORAGE_FILE, line);

            int csetId;
            // Example "7:42:refs/x:y": the first ':' is at 1, so id is "7"; the second is at 4, so
            // csetId is Substring(2, 2) = "42"; the name is "refs/x:y". csetId is parsed as int,
            // so values outside int range throw.
            if (!int.TryParse(
                line.Substring(firstOrgIndexOfSeparator + 1, firstIndexOfSeparator - firstOrgIndexOfSeparator - 1),
                out csetId))
                throw WrongFormatExceptionBuilder.BuildException(STORAGE_FILE, line);

            // Third segment to fetch the Name
            string name = line.Substring(firstIndexOfSeparator + 1);

            result = new Entry(id, csetId, name);
            return true;
        }

        /// <summary>
        /// Leaves the file path unset; BuildForTesting uses it for a map populated without a
        /// backing file.
        /// </summary>
        private ReferenceStorage()
        {
        }

        private string mFilePath;
        private Dictionary<int, TranslatedForeignReference> mForeignReferences = new Dictionary<int, TranslatedForeignReference>();

        const string STORAGE_FILE = "reference.mapping.conf";
        const char SEPARATOR = ':';
    }
}
