/*
 * Keeps a list of entries, each tying a server and a user to a token and optional seid data, and
 * serves it as the token cache used by GetCredentials. Lookups and token changes lock the list.
 * Apart from SwapFile, they first call ReloadFromFileInLockedList, which in file-backed mode
 * reloads the list whenever the file's write time differs from the one last seen. The reload also
 * pushes tokens that changed to the shared credentials cache. Changes are saved through Store,
 * which writes the whole list to a temporary file and then replaces the target. Caches created in
 * memory or for testing neither reload nor save unless SwapFile later makes them file-backed.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

using PlasticPipe;

using Codice.Utils;
using Codice.Utils.Buffers;

namespace Codice.Client.Common.Connection
{
    public sealed class AuthTokenCache : GetCredentials.IAuthTokenCache
    {
        /// <summary>
        /// True only when the cache owns the file: reads reload from it and changes are saved to
        /// it. When false, the list lives only in memory.
        /// </summary>
        bool mbIsFileEnabled;
        string mAuthTokenCacheFile;
        /// <summary>
        /// Receives tokens found changed in the file during a reload. It is set by CreateFromFile
        /// and SwapFile and is null for the other factories.
        /// </summary>
        CmConnection.CredentialsCache mCredentialsCache;
        /// <summary>
        /// Also the lock object for every access. It is never replaced, only cleared and refilled,
        /// so the lock stays the same object.
        /// </summary>
        readonly List<GetCredentials.AuthTokenEntry> mTokenList;
        readonly BuildPlasticServer mBuildPlasticServer;

        /// <summary>
        /// File-backed cache whose list starts empty. If the file exists, the first reload fills
        /// the list, because mLastWriteTime starts at DateTime.MinValue.
        /// </summary>
        public static AuthTokenCache CreateFromFile(
            string file,
            CmConnection.CredentialsCache credentialsCache,
            BuildPlasticServer buildPlasticServer)
        {
            return new AuthTokenCache(
                new List<GetCredentials.AuthTokenEntry>(), file, true, credentialsCache, buildPlasticServer);
        }

        /// <summary>
        /// Reads the file once and then works only in memory. A missing or unreadable file gives an
        /// empty list, and nothing is reloaded or saved afterwards.
        /// </summary>
        public static AuthTokenCache CreateInMemoryFromFile(
            string file,
            BuildPlasticServer buildPlasticServer)
        {
            return new AuthTokenCache(
                Store.FromFileIfExists(file), file, false, null, buildPlasticServer);
        }

        public static AuthTokenCache CreateForTesting(
            List<GetCredentials.AuthTokenEntry> tokenList,
            BuildPlasticServer buildPlasticServer)
        {
            return new AuthTokenCache(tokenList, string.Empty, false, null, buildPlasticServer);
        }

        /// <summary>
        /// Write time of the file as last loaded or saved. MinValue means nothing has been seen
        /// yet, so any existing file triggers a reload.
        /// </summary>
        DateTime mLastWriteTime = DateTime.MinValue;

        AuthTokenCache(
            List<GetCredentials.AuthTokenEntry> tokenList,
            string authTokenCacheFile,
            bool bIsFileEnabled,
            CmConnection.CredentialsCache credentialsCache,
            BuildPlasticServer buildPlasticServer)
        {
            mTokenList = tokenList ?? new List<GetCredentials.AuthTokenEntry>();
            mAuthTokenCacheFile = authTokenCacheFile;
            mbIsFileEnabled = bIsFileEnabled;
            mCredentialsCache = credentialsCache;
            mBuildPlasticServer = buildPlasticServer;
        }

        /// <summary>
        /// Merges two token files into a third. An entry from the other file is dropped when its
        /// server already appears, ignoring case. Each added entry joins the list being searched,
        /// so only the first entry per server from the other file is kept. Duplicates already in
        /// the original file stay.
        /// </summary>
        public static void CombineTokenFiles(
            string originalAuthTokenCacheFile,
            string otherAuthTokenCacheFile,
            string authTokenCacheFileToSave)
        {
            List<GetCredentials.AuthTokenEntry> originalTokens = Store.FromFile(originalAuthTokenCacheFile);

            foreach (GetCredentials.AuthTokenEntry otherEntry in Store.FromFile(otherAuthTokenCacheFile))
            {
                if (TryFindEntryInLockedListByServer(originalTokens, otherEntry.Server, out _))
                {
                    // we don't want to add another token of the same server
                    continue;
                }

                originalTokens.Add(otherEntry);
            }

            Store.ToFile(authTokenCacheFileToSave, originalTokens);
        }

        /// <summary>
        /// Returns false and changes nothing when both the path and the mode already match.
        /// Example: a cache writing file f and asked for f writable stays as it is. The same cache
        /// asked for f read-only loads f into memory and stops writing.
        /// </summary>
        public bool SwapFile(
            string file, bool bIsFileReadOnly, CmConnection.CredentialsCache credentialsCache)
        {
            lock (mTokenList)
            {
                if (bIsFileReadOnly == !mbIsFileEnabled &&
                    PathHelper.IsSamePath(file, mAuthTokenCacheFile))
                {
                    return false;
                }

                // A writable target is not read here. The emptied list is filled by the next
                // reload, which the MinValue reset below forces if the file exists.
                mTokenList.Clear();

                // only load from file on read-only scenario
                if (bIsFileReadOnly)
                    mTokenList.AddRange(Store.FromFileIfExists(file));

                mAuthTokenCacheFile = file;
                mCredentialsCache = credentialsCache;
                mbIsFileEnabled = !bIsFileReadOnly;

                // because we have changed the file (or not file),
                // we must reload from the store on the next operation
                mLastWriteTime = DateTime.MinValue;
                return true;
            }
        }

        /// <summary>
        /// Returns the first entry whose server and user match, ignoring case. On a miss, both
        /// outputs are empty strings, not null.
        /// </summary>
        bool GetCredentials.IAuthTokenCache.TryGetToken(
            string server,
            string user,
            out string token,
            out string seidData)
        {
            lock (mTokenList)
            {
                ReloadFromFileInLockedList();

                if (!TryFindEntryInLockedListByUser(mTokenList, server, user, out GetCredentials.AuthTokenEntry entry))
                {
                    token = string.Empty;
                    seidData = string.Empty;
                    return false;
                }

                token = entry.Token;
                seidData = entry.SeidData;

                return true;
            }
        }

        /// <summary>
        /// Same lookup, keyed by server and seid data instead of user, both ignoring case.
        /// </summary>
        bool GetCredentials.IAuthTokenCache.TryGetTokenBySeidData(
            string server,
            string seidData,
            out string token,
            out string user)
        {
            lock (mTokenList)
            {
                ReloadFromFileInLockedList();

                if (!TryFindEntryInLockedListBySeid(
                    mTokenList, server, seidData, out GetCredentials.AuthTokenEntry entry))
                {
                    token = string.Empty;
                    user = string.Empty;
                    return false;
                }

                token = entry.Token;
                user = entry.User;

                return true;
            }
        }

        void GetCredentials.IAuthTokenCache.SetToken(
            string server,
            string user,
            string token,
            string seidData)
        {
            // Values that AuthToken.IsToken rejects are ignored, so a plain password is never
            // stored or saved.
            if (!AuthToken.IsToken(token))
                return;

            lock (mTokenList)
            {
                ReloadFromFileInLockedList();

                GetCredentials.AuthTokenEntry entry = new GetCredentials.AuthTokenEntry(server, user, token, seidData);

                if (TryFindEntryInLockedListByUser(mTokenList, server, user, out GetCredentials.AuthTokenEntry existingEntry))
                {
                    // Storing the same token again for the same server and user does nothing: no
                    // save and no log line.
                    if (existingEntry.Token == token)
                        return;

                    mTokenList.Remove(existingEntry);
                    // Other entries that shared the replaced token are moved to the new one, so
                    // they keep sharing a token with this entry.
                    UpdateEntriesWithSameTokenInLockedList(existingEntry.Token, token, mTokenList);
                }

                // Appending puts the newest entry last, which TryFindEquivalentTokenInLockedList
                // visits first.
                mTokenList.Add(entry);

                if (mbIsFileEnabled)
                    SaveTokens();
            }

            mLog.DebugFormat("SetToken. Server: {0}. User: {1}. SeidData: {2}", server, user, seidData);
        }

        /// <summary>
        /// Unlike UpdateEntriesWithSameTokenInLockedList, this rewrites matching entries in place
        /// and keeps their order. Tokens are compared ordinally, so case matters.
        /// </summary>
        void GetCredentials.IAuthTokenCache.SetAllMatchingTokens(string oldToken, string newToken)
        {
            if (!AuthToken.IsToken(newToken))
                return;

            lock (mTokenList)
            {
                ReloadFromFileInLockedList();

                bool bSaveTokens = false;

                for (int i = 0; i < mTokenList.Count; i++)
                {
                    if (string.Compare(
                        mTokenList[i].Token, oldToken, StringComparison.Ordinal) != 0)
                        continue;

                    mTokenList[i] = new GetCredentials.AuthTokenEntry(
                        mTokenList[i].Server,
                        mTokenList[i].User,
                        newToken,
                        mTokenList[i].SeidData);

                    bSaveTokens = true;
                }

                // The file is written only when at least one entry changed.
                if (!bSaveTokens || !mbIsFileEnabled)
                    return;

                SaveTokens();
            }
        }

        /// <summary>
        /// Removes only the first entry whose server and seid data match, ignoring case. The
        /// in-memory case returns before the debug line, so that line is logged only in file-backed
        /// mode.
        /// </summary>
        void GetCredentials.IAuthTokenCache.InvalidateToken(string server, string seidData)
        {
            lock (mTokenList)
            {
                ReloadFromFileInLockedList();

                if (!TryFindEntryInLockedListBySeid(
                    mTokenList, server, seidData, out GetCredentials.AuthTokenEntry entry))
                {
                    return;
                }

                mTokenList.Remove(entry);

                if (!mbIsFileEnabled)
                    return;

                SaveTokens();

                mLog.DebugFormat(
                    "InvalidateToken. Server: {0}. User: {1}. SeidData: {2}",
                    server, entry.User, seidData);
            }
        }

        /// <summary>
        /// Each entry's server string is parsed with mBuildPlasticServer to keep only cloud
        /// servers. The user is compared ignoring case.
        /// </summary>
        bool GetCredentials.IAuthTokenCache.TryFindTokensForCloudServerByUser(
            string user, out List<GetCredentials.AuthTokenEntry> tokens)
        {
            Func<GetCredentials.AuthTokenEntry, bool> filter = (GetCredentials.AuthTokenEntry entry) =>
            {
                PlasticServer plasticServer = mBuildPlasticServer.FromString(entry.Server);

                if (!plasticServer.IsCloud)
                    return false;

                return string.Compare(entry.User, user, StringComparison.OrdinalIgnoreCase) == 0;
            };

            return TryFindTokens(filter, out tokens);
        }

        /// <summary>
        /// Same cloud filter as the lookup by user, matching seid data ignoring case.
        /// </summary>
        bool GetCredentials.IAuthTokenCache.TryFindTokensForCloudServerBySeidData(
            string seidData, out List<GetCredentials.AuthTokenEntry> tokens)
        {
            Func<GetCredentials.AuthTokenEntry, bool> filter = (GetCredentials.AuthTokenEntry entry) =>
            {
                PlasticServer plasticServer = mBuildPlasticServer.FromString(entry.Server);

                if (!plasticServer.IsCloud)
                    return false;

                return string.Compare(entry.SeidData, seidData, StringComparison.OrdinalIgnoreCase) == 0;
            };

            return TryFindTokens(filter, out tokens);
        }

        /// <summary>
        /// Returns new entry objects built from the cached fields. When nothing matches, tokens is
        /// an empty list, not null, and the result is false.
        /// </summary>
        bool TryFindTokens(
            Func<GetCredentials.AuthTokenEntry, bool> filter,
            out List<GetCredentials.AuthTokenEntry> tokens)
        {
            lock (mTokenList)
            {
                ReloadFromFileInLockedList();

                tokens = mTokenList
                    .Where(filter)
                    .Select(entry => new GetCredentials.AuthTokenEntry(entry.Server, entry.User, entry.Token, entry.SeidData))
                    .ToList();

                return tokens.Count > 0;
            }
        }

        bool GetCredentials.IAuthTokenCache.TryFindEquivalentToken(
            string server,
            string user,
            string token,
            out string equivalentTokenServer,
            out CM.Common.SEID equivalentTokenSeid)
        {
            // user in lowercase because the cloud credentials could have
            // the user in a case diferent to the one used for login

            lock (mTokenList)
            {
                ReloadFromFileInLockedList();

                return TryFindEquivalentTokenInLockedList(
                    server, user, token, mTokenList,
                    mBuildPlasticServer,
                    out equivalentTokenServer,
                    out equivalentTokenSeid);
            }
        }

        /// <summary>
        /// Returns an empty list without taking the lock when no server builder was given.
        /// </summary>
        List<GetCredentials.AuthTokenEntry> GetCredentials.IAuthTokenCache.GetTokensForCloudServers()
        {
            List<GetCredentials.AuthTokenEntry> result = new List<GetCredentials.AuthTokenEntry>();

            if (mBuildPlasticServer == null)
                return result;

            lock (mTokenList)
            {
                ReloadFromFileInLockedList();

                foreach (GetCredentials.AuthTokenEntry entry in mTokenList)
                {
                    PlasticServer plasticServer = mBuildPlasticServer.FromString(entry.Server);

                    if (!plasticServer.IsCloud)
                        continue;

                    result.Add(new GetCredentials.AuthTokenEntry(entry.Server, entry.User, entry.Token, entry.SeidData));
                }
            }

            return result;
        }

        /// <summary>
        /// First entry whose server matches, ignoring case. Used only by CombineTokenFiles.
        /// </summary>
        static bool TryFindEntryInLockedListByServer(
            List<GetCredentials.AuthTokenEntry> list, string server, out GetCredentials.AuthTokenEntry result)
        {
            foreach (GetCredentials.AuthTokenEntry entry in list)
            {
                bool bIsSameServer = string.Compare(
                    entry.Server, server, StringComparison.OrdinalIgnoreCase) == 0;

                if (bIsSameServer)
                {
                    result = entry;
                    return true;
                }
            }

            result = null;
            return false;
        }

        /// <summary>
        /// Both server and user must match, ignoring case. The first match wins, so a duplicate
        /// later in the list is never returned.
        /// </summary>
        static bool TryFindEntryInLockedListByUser(
            List<GetCredentials.AuthTokenEntry> list,
            string server,
            string user,
            out GetCredentials.AuthTokenEntry result)
        {
            foreach (GetCredentials.AuthTokenEntry entry in list)
            {
                bool bIsSameServer = string.Compare(
                    entry.Server, server, StringComparison.OrdinalIgnoreCase) == 0;

                bool bIsSameUser = string.Compare(
                    entry.User, user, StringComparison.OrdinalIgnoreCase) == 0;

                if (bIsSameServer && bIsSameUser)
                {
                    result = entry;
                    return true;
                }
            }

            result = null;
            return false;
        }
        
        static bool TryFindEntryInLockedListBySeid(
            List<GetCredentials.AuthTokenEntry> list,
            string server,
            string seidData,
            out GetCredentials.AuthTokenEntry result)
        {
            foreach (GetCredentials.AuthTokenEntry entry in list)
            {
                bool bIsSameServer = string.Compare(
                    entry.Server, server, StringComparison.OrdinalIgnoreCase) == 0;

                bool bIsSameSeidData = string.Compare(
                    entry.SeidData, seidData, StringComparison.OrdinalIgnoreCase) == 0;

                if (bIsSameServer && bIsSameSeidData)
                {
                    result = entry;
                    return true;
                }
            }

            result = null;
            return false;
        }

        /// <summary>
        /// Looks for a token another cloud server holds for the same user, scanning from the newest
        /// entry. It skips entries whose token length differs, whose server equals this one exactly
        /// (case-sensitive), whose token is identical, or whose user differs ignoring case.
        /// Example: with [A,u,t1] then [B,u,t2], equal token lengths, and a query for server C,
        /// user U and token t3 of that length, the result is B.
        /// </summary>
        static bool TryFindEquivalentTokenInLockedList(
            string server,
            string user,
            string token,
            List<GetCredentials.AuthTokenEntry> entriesList,
            BuildPlasticServer buildPlasticServer,
            out string equivalentTokenServer,
            out CM.Common.SEID equivalentTokenSeid)
        {
            equivalentTokenServer = null;
            equivalentTokenSeid = null;

            for (int i = entriesList.Count - 1; i >= 0; i--)
            {
                GetCredentials.AuthTokenEntry entry = entriesList[i];

                if (entry.Token.Length != token.Length)
                    continue;

                if (entry.Server == server)
                    continue;

                if (entry.Token == token)
                    continue;

                if (string.Compare(entry.User, user, StringComparison.OrdinalIgnoreCase) != 0)
                    continue;

                if (!buildPlasticServer.FromString(entry.Server).IsCloud)
                    continue;

                equivalentTokenServer = entry.Server;
                equivalentTokenSeid = new CM.Common.SEID(entry.SeidData, false, entry.Token);
                return true;
            }

            return false;
        }

        /// <summary>
        /// Walking backwards keeps the loop correct while entries move. Removing index i shifts
        /// only later entries, which were already visited. The rewritten entry is appended past
        /// them with the new token, which cannot match again because SetToken only calls this when
        /// the old and new tokens differ.
        /// </summary>
        static void UpdateEntriesWithSameTokenInLockedList(
            string oldToken,
            string newToken,
            List<GetCredentials.AuthTokenEntry> entriesList)
        {
            for (int i = entriesList.Count - 1; i >= 0; i--)
            {
                GetCredentials.AuthTokenEntry entry = entriesList[i];

                if (entry.Token != oldToken)
                    continue;

                entriesList.Remove(entry);
                entriesList.Add(new GetCredentials.AuthTokenEntry(
                    entry.Server, entry.User, newToken, entry.SeidData));
            }
        }

        /// <summary>
        /// Records the write time right after saving, so the cache's own save does not look like an
        /// outside change and trigger a reload.
        /// </summary>
        void SaveTokens()
        {
            Store.ToFile(mAuthTokenCacheFile, mTokenList);
            mLastWriteTime = File.GetLastWriteTime(mAuthTokenCacheFile);
        }

        /// <summary>
        /// Any change of write time, earlier or later, causes a reload. A deleted file gives
        /// MinValue, which clears the list if something had been loaded before.
        /// </summary>
        void ReloadFromFileInLockedList()
        {
            if (!mbIsFileEnabled)
                return;

            bool bExist = File.Exists(mAuthTokenCacheFile);
            DateTime lastWriteTime = bExist ? File.GetLastWriteTime(mAuthTokenCacheFile) : DateTime.MinValue;

            if (lastWriteTime == mLastWriteTime)
                return;

            // Snapshot taken before clearing, so the loop below can compare old tokens with
            // reloaded ones.
            List<GetCredentials.AuthTokenEntry> oldValues = new List<GetCredentials.AuthTokenEntry>(mTokenList);

            // An unreadable file keeps the current list and write time, so the next operation
            // tries to load it again.
            List<GetCredentials.AuthTokenEntry> loadedValues = null;
            if (bExist && !Store.TryReadFromFile(mAuthTokenCacheFile, out loadedValues))
                return;

            mTokenList.Clear();

            // if not exist we clear the token list because it means that the file has been deleted
            if (bExist)
                mTokenList.AddRange(loadedValues);

            mLastWriteTime = lastWriteTime;

            mLog.InfoFormat(
                "Reloaded tokens from {0}. Before: {1}. Now: {2}",
                mAuthTokenCacheFile, oldValues.Count, mTokenList.Count);

            // Only entries still present for the same server and user but with a different token
            // are reported. Entries that were removed or newly added cause no update.
            foreach (GetCredentials.AuthTokenEntry oldValue in oldValues)
            {
                if (!TryFindEntryInLockedListByUser(
                    mTokenList, oldValue.Server, oldValue.User, out GetCredentials.AuthTokenEntry newValue))
                {
                    continue;
                }

                if (newValue.Token == oldValue.Token)
                    continue;

                // A token may have changed in the file.
                // Let's update the shared credentials so other applications/libs see it by
                // calling mCredentialsCache.UpdateAuthToken
                // this will update the ones that have not been updated due to a setting change
                mCredentialsCache.UpdateAuthToken(
                    newValue.Server, newValue.Token);
            }
        }

        static readonly LogWrapper.ILog mLog = LogWrapper.LogManager.GetLogger("AuthTokenCache");

        /// <summary>
        /// Reads and writes the token file: one entry per line as key=value pairs separated by
        /// single spaces. Lines starting with // are skipped.
        /// </summary>
        public static class Store
        {
            internal static List<GetCredentials.AuthTokenEntry> FromFileIfExists(string file)
            {
                if (!File.Exists(file))
                    return new List<GetCredentials.AuthTokenEntry>(0);

                return FromFile(file);
            }

            /// <summary>
            /// Opens the file without blocking writers. Any exception is logged and reported as
            /// false with a null list.
            /// </summary>
            internal static bool TryReadFromFile(
                string filePath, out List<GetCredentials.AuthTokenEntry> authTokens)
            {
                try
                {
                    using (StreamReader reader = FileOperations.OpenTextWithoutBlockingWriters(filePath))
                        authTokens = Read.FromTextReader(filePath, reader);
                    return true;
                }
                catch (Exception ex)
                {
                    mLog.WarnFormat(
                        "Can't read token config from file {0}. {1}",
                        filePath, ex.Message);
                    authTokens = null;
                    return false;
                }
            }

            /// <summary>
            /// Never returns null: an unreadable file gives an empty list instead of an error.
            /// </summary>
            public static List<GetCredentials.AuthTokenEntry> FromFile(string filePath)
            {
                List<GetCredentials.AuthTokenEntry> authTokens;

                if (!TryReadFromFile(filePath, out authTokens))
                    authTokens = new List<GetCredentials.AuthTokenEntry>();

                mLog.DebugFormat("Read tokens from [{0}]. Count: [{1}]", filePath, authTokens.Count);
                return authTokens;
            }

            /// <summary>
            /// Writes the whole list to a sibling temporary file, named from the target plus a GUID
            /// in N format (32 hex digits), and then replaces the target, retrying while it is in
            /// use. On any failure the temporary file is deleted and the exception rethrown.
            /// </summary>
            public static void ToFile(string filePath, List<GetCredentials.AuthTokenEntry> list)
            {
                string tempFilePath = string.Format(
                    "{0}.{1}.tmp", filePath, Guid.NewGuid().ToString("N"));

                int count;

                try
                {
                    count = WriteEntries(tempFilePath, list);

                    FileOperations.RetryWhileFileIsInUse(
                        () => FileOperations.AtomicReplace(tempFilePath, filePath));
                }
                catch
                {
                    TryDeleteFile(tempFilePath);
                    throw;
                }

                mLog.DebugFormat("Wrote tokens to [{0}]. Count: [{1}]", filePath, count);
            }

            /// <summary>
            /// A failed delete is only logged, so cleanup cannot hide the exception that ToFile
            /// rethrows.
            /// </summary>
            static void TryDeleteFile(string filePath)
            {
                try
                {
                    if (File.Exists(filePath))
                        File.Delete(filePath);
                }
                catch (Exception deleteEx)
                {
                    mLog.WarnFormat(
                        "Can't delete {0}. {1}", filePath, deleteEx.Message);
                }
            }

            static int WriteEntries(
                string filePath, List<GetCredentials.AuthTokenEntry> list)
            {
                int count = 0;

                using (TextWriter textWriter = new StreamWriter(filePath))
                {
                    // The header line starts with //, so the reader skips it.
                    textWriter.WriteLine("// This file is automatically generated by Contoso Versioning to store tokens");

                    foreach (GetCredentials.AuthTokenEntry authToken in list)
                    {
                        count++;

                        // seiddata is omitted when empty; on reading it then defaults to empty.
                        if (string.IsNullOrEmpty(authToken.SeidData))
                        {
                            textWriter.WriteLine("server={0} user={1} token={2}",
                                authToken.Server, authToken.User, authToken.Token);
                        }
                        else
                        {
                            textWriter.WriteLine("server={0} user={1} token={2} seiddata={3}",
                                authToken.Server, authToken.User, authToken.Token, authToken.SeidData);
                        }
                    }
                }

                return count;
            }

            static class Read
            {
                internal static List<GetCredentials.AuthTokenEntry> FromTextReader(string filePath, TextReader reader)
                {
                    List<GetCredentials.AuthTokenEntry> result = new List<GetCredentials.AuthTokenEntry>();

                    string line;
                    while ((line = reader.ReadLine()) != null)
                    {
                        GetCredentials.AuthTokenEntry entry = ParseLine(filePath, line);

                        if (entry == null)
                            continue;

                        result.Add(entry);
                    }

                    return result;
                }

                /// <summary>
                /// A line becomes an entry only if it splits on single spaces into at least three
                /// pieces. Each piece must have a non-empty key from the four known names and a
                /// non-empty value. Example: 'server=a user=b token=x==' gives the token 'x==',
                /// because only the first '=' splits. A blank line fails the three-piece check, and
                /// a double space makes an empty piece without '=', which drops the line.
                /// </summary>
                static GetCredentials.AuthTokenEntry ParseLine(string filePath, string line)
                {
                    if (line.Trim().StartsWith("//"))
                    {
                        // this is a comment. ignored
                        return null;
                    }

                    Dictionary<string, string> dictionaryOfKeysValues = new Dictionary<string, string>(3);
                    string[] splitLine = line.Split(' ', StringSplitOptions.None);

                    if (splitLine.Length < 3)
                    {
                        mLog.WarnFormat("Can't parse {0}. Line '{1}'", filePath, line);
                        return null;
                    }

                    List<string> authKeysNames =
                        new List<string>() { KEY_TOKEN_FILE_SERVER, KEY_TOKEN_FILE_USER, KEY_TOKEN_FILE_TOKEN, KEY_TOKEN_FILE_SEID };

                    foreach (string keyValuePair in splitLine)
                    {
                        int indexOfEqual = keyValuePair.IndexOf("=");

                        if (indexOfEqual == -1)
                        {
                            mLog.WarnFormat(
                                "Can't parse {0}. Line '{1}'. This key/pair is wrongly formatted: {2}",
                                filePath, line, keyValuePair);
                            return null;
                        }

                        if (indexOfEqual == 0)
                        {
                            mLog.WarnFormat(
                                "Can't parse {0}. Line '{1}'. Key is empty: {2}",
                                filePath, line, keyValuePair);
                            return null;
                        }

                        if (indexOfEqual == keyValuePair.Length - 1)
                        {
                            mLog.WarnFormat(
                                "Can't parse {0}. Line '{1}'. Value is empty: {2}",
                                filePath, line, keyValuePair);
                            return null;
                        }

                        string key = keyValuePair.Substring(0, indexOfEqual);
                        string value = keyValuePair.Substring(indexOfEqual + 1);

                        // Key names match ignoring case, so USER=b is read as user.
                        if (!authKeysNames.Contains(key.ToLower()))
                        {
                            mLog.WarnFormat(
                                "Can't parse {0}. Line '{1}'. This key is incorrect: {2}",
                                filePath, line, keyValuePair);
                            return null;
                        }

                        // Keys are case-insensitive; a repeated key keeps its last value.
                        dictionaryOfKeysValues[key.ToLower()] = value;
                    }

                    // Every key except seiddata must be present or the line is dropped with a
                    // warning.
                    foreach (string key in authKeysNames)
                    {
                        if (key != KEY_TOKEN_FILE_SEID && !dictionaryOfKeysValues.ContainsKey(key))
                        {
                            mLog.WarnFormat(
                                "Can't parse {0}. Line '{1}'. The following key is not defined: {2}",
                                filePath, line, key);
                            return null;
                        }
                    }

                    return new GetCredentials.AuthTokenEntry(
                        dictionaryOfKeysValues[KEY_TOKEN_FILE_SERVER],
                        dictionaryOfKeysValues[KEY_TOKEN_FILE_USER],
                        dictionaryOfKeysValues[KEY_TOKEN_FILE_TOKEN],
                        dictionaryOfKeysValues.ContainsKey(KEY_TOKEN_FILE_SEID)
                            ? dictionaryOfKeysValues[KEY_TOKEN_FILE_SEID]
                            : string.Empty);
                }

                const string KEY_TOKEN_FILE_SERVER = "server";
                const string KEY_TOKEN_FILE_USER = "user";
                const string KEY_TOKEN_FILE_TOKEN = "token";
                const string KEY_TOKEN_FILE_SEID = "seiddata";
            }
        }
    }
}
