/*
 * Holds key-value pairs in numbered page files under one folder, with an in-memory cache in front.
 * A key's page comes from the type operations modulo the page count, and Get and Contains load
 * that whole page into the cache on a miss. Set only updates the cache and a pending list;
 * FlushCaches appends pending pairs to their page files. Page files are append-only, so a key
 * written twice has two records and the later one wins when the page is read back.
 */
using System;
using System.Collections.Generic;
using System.IO;

using Codice.CM.Common.Serialization;

namespace Codice.Client.BaseCommands.Sync.Storage
{
    internal class KeyValueStorage<TKey, TValue>
    {
        internal int CacheCount { get { return mCache.Count; } }

        internal interface ITypeOperations
        {
            void Write(PlasticBinaryWriter writer, TKey key, TValue value);
            TKey Read(BinaryReader reader, out TValue value);
            ushort GetPageNumber(TKey key);
            IEqualityComparer<TKey> GetComparer();
        }

        internal KeyValueStorage(
            string folder,
            ITypeOperations operations,
            int numberOfPages)
        {
            mNumberOfPages = numberOfPages;
            mPersistentFolder = folder;
            if (!Directory.Exists(folder))
                Directory.CreateDirectory(folder);
            mOperations = operations;
            // A null comparer means the key type's default equality.
            IEqualityComparer<TKey> comparer =  mOperations.GetComparer();
            if (comparer != null) 
            {
                mCache = new Dictionary<TKey, TValue>(comparer);
            }
            else
                mCache = new Dictionary<TKey, TValue>();
        }

        internal bool Get(TKey key, out TValue value)
        {
            if (mCache.TryGetValue(key, out value))
                return true;

            // A miss is resolved by loading the key's page and retrying; a key whose page file
            // does not exist stays missing.
            LoadPage(key);
            return mCache.TryGetValue(key, out value);
        }

        internal bool Contains(TKey key)
        {
            if (mCache.ContainsKey(key))
                return true;

            LoadPage(key);
            return mCache.ContainsKey(key);
        }

        internal void Set(TKey key, TValue value)
        {
            mCache[key] = value;
            // Not on disk until FlushCaches; the pending copy is also what survives cache clears.
            mEntriesToWrite[key] = value;
        }

        internal void FlushCaches()
        {
            WriteNewEntries();

            // The cache is kept while pages are loaded and it holds under 500000 records;
            // otherwise it is emptied, and nothing is lost because pending entries were just
            // written.
            if (mLoadedPages.Count > 0 &&
                mCache.Count < MAX_LOADED_RECORDS)
                return;

            mCache.Clear();
            mLoadedPages.Clear();
        }

        internal void LoadAll()
        {
            foreach (string file in Directory.GetFiles(mPersistentFolder))
            {
                LoadPageFile(file);
                // File names are the page numbers, so any other file in the folder makes
                // ushort.Parse throw.
                mLoadedPages.Add(ushort.Parse(Path.GetFileName(file)));
            }
        }

        internal Dictionary<TKey, TValue> GetInternalCache()
        {
            return mCache;
        }

        string GetPageFile(ushort key)
        {
            return mPersistentFolder + Path.DirectorySeparatorChar + key;
        }

        void LoadPage(TKey keyToLoad)
        {
            ushort pageNumber = GetPageNumber(keyToLoad);

            // A page is read once until the next clear; a missing file is not marked loaded, so it
            // is checked again after a flush creates it.
            if (mLoadedPages.Contains(pageNumber))
                return;

            string pageFile = GetPageFile(pageNumber);
            if (!File.Exists(pageFile))
                return;

            // Above 5,000,000 cached records everything loaded is dropped, then pending entries
            // are put back so unflushed values stay visible.
            if (mCache.Count > MAX_LOADED_RECORDS * 10)
            {
                mLoadedPages.Clear();
                mCache.Clear();

                foreach (KeyValuePair<TKey, TValue> entry in mEntriesToWrite)
                    mCache[entry.Key] = entry.Value;
            }

            LoadPageFile(pageFile);

            mLoadedPages.Add(pageNumber);
        }

        void LoadPageFile(string pageFile)
        {
            using (FileStream fs = StreamBuilder.BuildReadFileStream(pageFile))
            using (BinaryReader rd = new BinaryReader(fs))
            {
                // Records are read back to back until the end of the stream, so each Read must
                // consume exactly one record.
                while (fs.Position != fs.Length)
                {
                    TValue value;
                    TKey key = mOperations.Read(rd, out value);

                    mCache[key] = value;
                }
            }

            // Pending values override what the page file held, since they are newer.
            foreach (KeyValuePair<TKey, TValue> entry in mEntriesToWrite)
                mCache[entry.Key] = entry.Value;
        }

        void WriteNewEntries()
        {
            Dictionary<ushort, Dictionary<TKey, TValue>> entriesPerPage =
                new Dictionary<ushort, Dictionary<TKey, TValue>>();

            // Pending entries are grouped by page so each page file is opened once per flush.
            foreach (KeyValuePair<TKey, TValue> entry in mEntriesToWrite)
            {
                ushort pageNumber = GetPageNumber(entry.Key);

                Dictionary<TKey, TValue> pagedEntries;
                if (!entriesPerPage.TryGetValue(pageNumber, out pagedEntries))
                {
                    pagedEntries = new Dictionary<TKey, TValue>();
                    entriesPerPage.Add(pageNumber, pagedEntries);
                }
                pagedEntries.Add(entry.Key, entry.Value);
            }

            foreach (KeyValuePair<ushort, Dictionary<TKey, TValue>> entries in entriesPerPage)
            {
                string filePath = GetPageFile(entries.Key);

                WriteNewEntries(filePath, entries.Value);
            }

            mEntriesToWrite.Clear();
        }

        void WriteNewEntries(string pageFile, Dictionary<TKey, TValue> entries)
        {
            using (FileStream fs = StreamBuilder.BuildWritingFileStream(pageFile, FileMode.Append))
            {
                PlasticBinaryWriter writer = new PlasticBinaryWriter(fs);
                // Writes start after the existing records, so earlier values remain in the file.
                fs.Position = fs.Length;
                foreach (KeyValuePair<TKey, TValue> entry in entries)
                {
                    mOperations.Write(writer, entry.Key, entry.Value);
                }
                writer.Close();
            }
        }

        ushort GetPageNumber(TKey key)
        {
            // Example: with 5000 pages, 4660 stays 4660 and 65535 becomes 535, so pages run from 0
            // to numberOfPages - 1.
            return (ushort)(mOperations.GetPageNumber(key) % mNumberOfPages);
        }

        int mNumberOfPages;
        Dictionary<TKey, TValue> mCache;
        ITypeOperations mOperations;
        string mPersistentFolder;

        Dictionary<TKey, TValue> mEntriesToWrite =
            new Dictionary<TKey, TValue>();

        HashSet<ushort> mLoadedPages =
            new HashSet<ushort>();

        const int MAX_LOADED_RECORDS = 500000;
    }
}
