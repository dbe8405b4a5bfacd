/*
 * Keeps server profiles in two lock-guarded caches keyed by server name, ignoring case: a
 * persistent one backed by an XML file and a temporary one held only in memory. Before each
 * operation except Clear, the persistent cache reloads the file when a new FileStamp differs from
 * the one last seen, and it rewrites the whole file after any change, so changes made to the file
 * outside this instance are picked up between calls. Lookups, adds and removals fall back to
 * BuildPlasticServer matching for cloud servers, so two different strings naming the same cloud
 * server share one entry. Saving a persistent profile drops any temporary profile for that server,
 * and lookups try persistent profiles before temporary ones.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml;
using System.Xml.Serialization;

using Codice.CM.Common;
using Codice.LogWrapper;
using Codice.Utils;
using PlasticPipe;

namespace Codice.Client.Common
{
    public class ProfileManager
    {
        public const string PROFILES_FILE_NAME = "profiles.conf";

        /// <summary>
        /// Uses the default config path. If that path cannot be resolved, GetDefaultConfigFilePath
        /// returns null and the persistent cache then lives only in memory.
        /// </summary>
        public static ProfileManager Create(BuildPlasticServer buildPlasticServer)
        {
            return new ProfileManager(
                GetDefaultConfigFilePath(),
                buildPlasticServer);
        }

        /// <summary>
        /// A null path means no DiskCache, so both caches are memory-only and nothing is read from
        /// or written to disk.
        /// </summary>
        public static ProfileManager CreateForTestingWithoutDiskStorage(
            BuildPlasticServer buildPlasticServer)
        {
            return new ProfileManager(null, buildPlasticServer);
        }

        /// <summary>
        /// A null or empty configFilePath behaves the same as CreateForTestingWithoutDiskStorage.
        /// </summary>
        public static ProfileManager CreateForTesting(
            string configFilePath, BuildPlasticServer buildPlasticServer)
        {
            return new ProfileManager(configFilePath, buildPlasticServer);
        }

        public static ServerProfile CreateProfile(string serverName,
            SEIDWorkingMode serverWorkingMode, string securityConfig)
        {
            return new ServerProfile(serverName, serverWorkingMode, securityConfig);
        }

        /// <summary>
        /// Merges two profile files without a ProfileManager. The destination's entries are first
        /// loaded into a memory-only cache, then every source profile is added or updated over
        /// them, and the sorted result overwrites the destination file. Storage.Load opens with
        /// FileMode.Open, so a missing file at either path throws out of this method.
        /// </summary>
        public static void AddSourceProfilesToDestination(
            string sourceProfileFilePath, string destinationProfilesPath)
        {
            BuildPlasticServer buildPlasticServer = new BuildPlasticServer();

            // This cache has no DiskCache, so TryAdd and TryAddOrUpdate never write, and the
            // single Save at the end is the only write.
            ProfilesCache profilesCache = new ProfilesCache(null);
            XmlServerProfileData destinationProfilesData = Storage.Load(destinationProfilesPath);

            if (destinationProfilesData != null &&
                destinationProfilesData.Profiles != null)
            {
                foreach (XmlServerProfile profile in destinationProfilesData.Profiles)
                {
                    ServerProfile destinationServerProfile =
                        ConvertProfiles.SingleFromXmlFormat(profile);

                    // Entries with IsDefault true replace an earlier entry for the same server.
                    // Non-default entries are skipped when the server is already present, which
                    // matches the duplicate rule in UpdateFromDiskIfNeeded.
                    if (profile.IsDefault)
                        profilesCache.TryAddOrUpdate(destinationServerProfile, buildPlasticServer);
                    else
                        profilesCache.TryAdd(destinationServerProfile, buildPlasticServer);
                }
            }

            // Source entries win over destination ones, because TryAddOrUpdate replaces any entry
            // for the same or an equivalent cloud server unless it is identical. If the source
            // fails to deserialize, Load returns null and MultipleFromXmlFormat gives an empty
            // list, so the destination is rewritten with only its own merged entries.
            foreach (ServerProfile sourceProfile in
                    ConvertProfiles.MultipleFromXmlFormat(Storage.Load(sourceProfileFilePath)))
            {
                profilesCache.TryAddOrUpdate(sourceProfile, buildPlasticServer);
            }

            List<ServerProfile> mergedProfiles = profilesCache.GetProfiles();

            // OrderBy writes the file sorted by server. The count is passed separately because
            // MultipleToXmlFormat sizes its array before enumerating.
            Storage.Save(ConvertProfiles.MultipleToXmlFormat(
                    mergedProfiles.OrderBy(p => p.Server), 
                    mergedProfiles.Count),
                destinationProfilesPath);
        }

        /// <summary>
        /// Returns without logging when an identical temporary profile already exists. Otherwise it
        /// replaces any entry for the same or an equivalent server and logs.
        /// </summary>
        public void SaveTemporaryProfile(
            ServerProfile profile)
        {
            if (!mTemporaryProfiles.TryAddOrUpdate(profile, mBuildPlasticServer))
                return;

            mLog.InfoFormat(
                "Temporary profile to connect to [{0}] was saved", profile.Server);
        }

        /// <summary>
        /// False means an identical persistent profile was already stored. The temporary entry for
        /// the same server is removed only when the persistent cache actually changed.
        /// </summary>
        public bool SaveProfile(
            ServerProfile profile)
        {
            if (!mPersistentProfiles.TryAddOrUpdate(profile, mBuildPlasticServer))
                return false;

            RemoveTemporaryProfile(profile.Server, mTemporaryProfiles, mBuildPlasticServer);
            return true;
        }

        /// <summary>
        /// Unlike SaveProfile, this never replaces. It returns false when the server, or an
        /// equivalent cloud server, already has a persistent profile.
        /// </summary>
        public bool TryAddProfileIfMissingForServer(ServerProfile profile)
        {
            if (!mPersistentProfiles.TryAdd(profile, mBuildPlasticServer))
                return false;

            RemoveTemporaryProfile(profile.Server, mTemporaryProfiles, mBuildPlasticServer);
            return true;
        }

        public List<ServerProfile> GetPersistentProfiles()
        {
            return mPersistentProfiles.GetProfiles();
        }

        /// <summary>
        /// Sorting works on the copy returned by GetProfiles, so the cache itself is not reordered.
        /// </summary>
        public List<ServerProfile> GetPersistentProfilesSortedByServer()
        {
            List<ServerProfile> profiles = mPersistentProfiles.GetProfiles();
            profiles.Sort((p1, p2) => p1.Server.CompareTo(p2.Server));
            return profiles;
        }

        /// <summary>
        /// Persistent profiles come first, then temporary ones. SaveTemporaryProfile does not check
        /// the persistent cache, so a server present in both appears twice.
        /// </summary>
        public List<ServerProfile> GetAllProfiles()
        {
            List<ServerProfile> serverProfiles = mPersistentProfiles.GetProfiles();
            serverProfiles.AddRange(mTemporaryProfiles.GetProfiles());
            return serverProfiles;
        }

        public List<string> GetProfileServers()
        {
            return mPersistentProfiles.GetServers();
        }

        /// <summary>
        /// Persistent profiles are tried before temporary ones. Each cache tries the exact key
        /// first and then an equivalent cloud server.
        /// </summary>
        public ServerProfile GetProfileForServer(string server)
        {
            if (server == null)
                return null;

            ServerProfile profile;

            if (mPersistentProfiles.TryGetByServer(server, mBuildPlasticServer, out profile))
                return profile;
            if (mTemporaryProfiles.TryGetByServer(server, mBuildPlasticServer, out profile))
                return profile;

            return null;
        }

        public bool TryGetPersistentProfileForServer(
            string server, out ServerProfile profile)
        {
            // A null server is rejected here because Dictionary.TryGetValue throws on a null key.
            if (server == null)
            {
                profile = null;
                return false;
            }

            return mPersistentProfiles.TryGetByServer(server, mBuildPlasticServer, out profile);
        }

        /// <summary>
        /// Only the persistent cache is searched, and temporary profiles stay as they are.
        /// </summary>
        public bool TryDeleteProfile(ServerProfile profile)
        {
            return mPersistentProfiles.TryRemove(profile);
        }

        public void ClearTemporaryProfiles()
        {
            mTemporaryProfiles.Clear();
        }

        /// <summary>
        /// An empty path is treated like null, which leaves the persistent cache without disk
        /// backing.
        /// </summary>
        ProfileManager(
            string configFilePath,
            BuildPlasticServer buildPlasticServer)
        {
            mPersistentProfiles = new ProfilesCache(
                string.IsNullOrEmpty(configFilePath) ? null : new DiskCache(configFilePath));
            mTemporaryProfiles = new ProfilesCache(null);

            mBuildPlasticServer = buildPlasticServer;
        }

        /// <summary>
        /// Any failure resolving the path is logged at debug level and turned into null, which the
        /// constructor maps to a memory-only persistent cache.
        /// </summary>
        static string GetDefaultConfigFilePath()
        {
            try
            {
                return ConfigFileLocation.GetConfigFilePath(PROFILES_FILE_NAME);
            }
            catch (Exception ex)
            {
                mLog.DebugFormat(
                    "Profiles config folder is not reachable. Error:{0}{1}{2}",
                    ex.Message, Environment.NewLine, ex.StackTrace);
                return null;
            }
        }

        /// <summary>
        /// Logs the stored key that was actually removed. For a cloud match, that key can be
        /// spelled differently from server.
        /// </summary>
        static void RemoveTemporaryProfile(
            string server,
            ProfilesCache temporaryProfiles,
            BuildPlasticServer buildPlasticServer)
        {
            string removedServer;
            if (!temporaryProfiles.TryRemoveByServer(
                    server, buildPlasticServer, out removedServer))
                return;

            mLog.InfoFormat(
                "Temporary profile for server [{0}] was removed", removedServer);
        }

        /// <summary>
        /// Ties the persistent dictionary to one XML file and remembers the FileStamp of the last
        /// read or write. A reload happens only when a new FileStamp for the path is not Equal to
        /// the remembered one.
        /// </summary>
        class DiskCache
        {
            internal DiskCache(string configFilePath)
            {
                mConfigFileFullPath = configFilePath;
                mConfigFileStamp = new FileStamp();
            }

            /// <summary>
            /// Replaces the dictionary contents in place with the file's profiles; every caller
            /// already holds the ProfilesCache lock. Errors are logged and swallowed, and the old
            /// stamp is kept, so the next call tries the load again.
            /// </summary>
            internal void UpdateFromDiskIfNeeded(
                Dictionary<string, ServerProfile> profilesByServer)
            {
                if (string.IsNullOrEmpty(mConfigFileFullPath))
                    return;

                try
                {
                    FileStamp newStamp = new FileStamp(mConfigFileFullPath);

                    if (mConfigFileStamp.Equals(newStamp))
                        return;

                    // A zero-size file is never handed to Storage.Load and counts as holding no
                    // profiles.
                    XmlServerProfileData profilesData = 
                        newStamp.Size > 0 ? Storage.Load(mConfigFileFullPath) : null;

                    // Clearing before the checks means a file that is empty, fails to deserialize
                    // or has no profiles empties the cache instead of keeping the earlier entries.
                    profilesByServer.Clear();
                    if (profilesData == null || 
                        profilesData.Profiles == null || profilesData.Profiles.Length == 0)
                    {
                        mConfigFileStamp = newStamp;
                        return;
                    }

                    foreach (XmlServerProfile profile in profilesData.Profiles)
                    {
                        ServerProfile serverProfile = 
                            ConvertProfiles.SingleFromXmlFormat(profile);

                        // Default entries overwrite earlier ones for the same server, ignoring
                        // case, while non-default ones keep the first entry. Example: srv1
                        // (default), SRV1 (non-default) and Srv1 (default) leave one key, srv1,
                        // whose value is the Srv1 profile.
                        if (!profile.IsDefault && profilesByServer.ContainsKey(serverProfile.Server))
                        {
                            // ignore duplicates for non default profiles
                            continue;
                        }

                        profilesByServer[serverProfile.Server] = serverProfile;
                    }

                    // The stamp is taken before the optional rewrite, and SaveToDisk then records
                    // a fresh stamp of the rewritten file.
                    mConfigFileStamp = newStamp;

                    // Equal counts mean no entry was dropped. With 3 file entries for 2 distinct
                    // servers the counts differ, and the deduplicated set is written back.
                    if (profilesByServer.Count == profilesData.Profiles.Length)
                        return;

                    // some duplicates detected for servers. Update config file
                    SaveToDisk(profilesByServer);
                }
                catch (Exception ex)
                {
                    mLog.ErrorFormat(
                        "Profiles could not be loaded from disk: {0}{1}{2}",
                        ex.Message, Environment.NewLine, ex.StackTrace);
                }
            }

            /// <summary>
            /// Writes the whole dictionary sorted by server and then restamps the file, so this
            /// instance's own write does not trigger a reload on the next call. Failures are logged
            /// and swallowed, and the stamp then stays at its previous value.
            /// </summary>
            internal void SaveToDisk(
                Dictionary<string, ServerProfile> profilesByServer)
            {
                if (string.IsNullOrEmpty(mConfigFileFullPath))
                    return;

                try
                {
                    XmlServerProfileData profilesData = ConvertProfiles.MultipleToXmlFormat(
                        profilesByServer.Values.OrderBy(p => p.Server), 
                        profilesByServer.Count);
                    Storage.Save(profilesData, mConfigFileFullPath);
                    mConfigFileStamp = new FileStamp(mConfigFileFullPath);
                }
                catch (Exception ex)
                {
                    mLog.ErrorFormat(
                        "Profiles could not be saved to disk: {0}{1}{2}",
                        ex.Message, Environment.NewLine, ex.StackTrace);
                }
            }

            readonly string mConfigFileFullPath;
            volatile FileStamp mConfigFileStamp;
        }

        /// <summary>
        /// Maps between ServerProfile and the XML shapes. Only Server, WorkingMode and
        /// SecurityConfig survive the round trip: Name is written as a copy of Server, and
        /// ConnectionType and IsDefault keep their initial values, so every saved entry has
        /// IsDefault true.
        /// </summary>
        static class ConvertProfiles
        {
            internal static List<ServerProfile> MultipleFromXmlFormat(
                XmlServerProfileData xmlData)
            {
                // Null data or a null Profiles array gives an empty list, never null.
                if (xmlData == null || xmlData.Profiles == null)
                    return new List<ServerProfile>(0);

                List<ServerProfile> profiles = new List<ServerProfile>(
                    xmlData.Profiles.Length);

                foreach (XmlServerProfile xmlProfile in xmlData.Profiles)
                    profiles.Add(SingleFromXmlFormat(xmlProfile));

                return profiles;
            }

            /// <summary>
            /// count must equal the number of profiles enumerated. Fewer profiles leave null slots
            /// in the array, and more throw IndexOutOfRangeException.
            /// </summary>
            internal static XmlServerProfileData MultipleToXmlFormat(
                IEnumerable<ServerProfile> serverProfiles, int count)
            {
                XmlServerProfileData xmlData = new XmlServerProfileData();
                xmlData.Profiles = new XmlServerProfile[count];

                if (count == 0)
                    return xmlData;

                int profileIndex = 0;

                foreach (ServerProfile serverProfile in serverProfiles)
                {
                    XmlServerProfile profile = SingleToXmlFormat(serverProfile);

                    xmlData.Profiles[profileIndex++] = profile;
                }

                return xmlData;
            }

            /// <summary>
            /// WorkingMode is parsed from its string by SEIDWorkingModeConverter, and the XML Name
            /// field is not read.
            /// </summary>
            internal static ServerProfile SingleFromXmlFormat(
                XmlServerProfile xmlProfile)
            {
                return new ServerProfile(
                    xmlProfile.Server,
                    SEIDWorkingModeConverter.GetEnumWorkingMode(xmlProfile.WorkingMode),
                    xmlProfile.SecurityConfig);
            }

            static XmlServerProfile SingleToXmlFormat(
                ServerProfile serverProfile)
            {
                XmlServerProfile profile = new XmlServerProfile();

                profile.Name = serverProfile.Server;
                profile.Server = serverProfile.Server;
                // Stored as the enum name via ToString; loading passes that string to
                // SEIDWorkingModeConverter.GetEnumWorkingMode.
                profile.WorkingMode = serverProfile.WorkingMode.ToString();
                profile.SecurityConfig = serverProfile.SecurityConfig;

                return profile;
            }
        }

        /// <summary>
        /// Reads and writes the profiles file with XmlSerializer. Save creates or truncates the
        /// file while letting others open it for reading. Load lets file-access errors throw but
        /// turns a deserialization error into a logged null.
        /// </summary>
        static class Storage
        {
            internal static void Save(XmlServerProfileData data, string path)
            {
                using (FileStream fileStream = new FileStream(path,
                    FileMode.Create, FileAccess.Write, FileShare.Read))
                {
                    var settings = new XmlWriterSettings();
                    settings.Indent = true;

                    XmlSerializer serializer = new XmlSerializer(typeof(XmlServerProfileData));

                    using (XmlWriter xmlWriter = XmlWriter.Create(fileStream, settings))
                    {
                        serializer.Serialize(xmlWriter, data);
                    }
                }
            }

            internal static XmlServerProfileData Load(string path)
            {
                using (FileStream fileStream = new FileStream(path,
                    FileMode.Open, FileAccess.Read, FileShare.Read))
                {
                    XmlSerializer serializer = new XmlSerializer(typeof(XmlServerProfileData));

                    try
                    {
                        return (XmlServerProfileData)serializer.Deserialize(fileStream);
                    }
                    catch (Exception ex)
                    {
                        mLog.ErrorFormat(
                            "Profiles could not be loaded: {0}{1}{2}",
                            ex.Message, Environment.NewLine, ex.StackTrace);
                        return null;
                    }
                }
            }
        }

        /// <summary>
        /// A dictionary of profiles keyed by server, ignoring case, guarded by one lock. With a
        /// DiskCache, every operation except Clear first syncs from the file, and every successful
        /// change rewrites it.
        /// </summary>
        class ProfilesCache
        {
            internal ProfilesCache(DiskCache diskCache)
            {
                mDiskCache = diskCache;
            }

            /// <summary>
            /// Tries the exact key first, where the comparer already makes x match a stored X. If
            /// that is absent, a cloud server is matched against stored keys by BuildPlasticServer
            /// equivalence, and a non-cloud server gives false.
            /// </summary>
            internal bool TryGetByServer(
                string server,
                BuildPlasticServer buildPlasticServer,
                out ServerProfile result)
            {
                lock (mSyncLock)
                {
                    if (mDiskCache != null)
                        mDiskCache.UpdateFromDiskIfNeeded(mProfilesByServer);

                    if (mProfilesByServer.TryGetValue(server, out result))
                        return true;

                    string storedServer = GetStoredProfileServer(
                        server, mProfilesByServer.Keys, buildPlasticServer);
                    if (storedServer == null)
                        return false;

                    return mProfilesByServer.TryGetValue(storedServer, out result);
                }
            }

            /// <summary>
            /// Returns false only when an identical profile is already stored. Otherwise the entry
            /// found by exact key or cloud equivalence is removed, and the new profile is stored
            /// under its own Server. Example: with key A stored in mode M1, saving a in mode M2
            /// removes A and adds a.
            /// </summary>
            internal bool TryAddOrUpdate(
                ServerProfile profile,
                BuildPlasticServer buildPlasticServer)
            {
                lock (mSyncLock)
                {
                    if (mDiskCache != null)
                        mDiskCache.UpdateFromDiskIfNeeded(mProfilesByServer);

                    ServerProfile existsDefault;

                    if (!mProfilesByServer.TryGetValue(
                            profile.Server, out existsDefault))
                    {
                        string storedServer = GetStoredProfileServer(
                            profile.Server,
                            mProfilesByServer.Keys,
                            buildPlasticServer);

                        if (storedServer != null)
                            mProfilesByServer.TryGetValue(storedServer, out existsDefault);
                    }

                    // Removing first matters. Assigning through the indexer alone would keep the
                    // old key's spelling, and for a cloud match it would leave the equivalent key
                    // behind as a second entry.
                    if (existsDefault != null)
                    {
                        if (IsSameProfile(profile, existsDefault))
                            return false;

                        // overwrite the existing key with equivalent server
                        mProfilesByServer.Remove(existsDefault.Server);
                    }

                    mProfilesByServer[profile.Server] = profile;

                    if (mDiskCache != null)
                        mDiskCache.SaveToDisk(mProfilesByServer);

                    return true;
                }
            }

            /// <summary>
            /// Never replaces anything. It returns false, and writes nothing, when the exact key or
            /// an equivalent cloud server is already present.
            /// </summary>
            internal bool TryAdd(
                ServerProfile profile,
                BuildPlasticServer buildPlasticServer)
            {
                lock (mSyncLock)
                {
                    if (mDiskCache != null)
                        mDiskCache.UpdateFromDiskIfNeeded(mProfilesByServer);

                    if (mProfilesByServer.ContainsKey(profile.Server))
                        return false;

                    string storedServer = GetStoredProfileServer(
                    profile.Server,
                    mProfilesByServer.Keys,
                    buildPlasticServer);

                    if (storedServer != null)
                        return false;

                    mProfilesByServer[profile.Server] = profile;

                    if (mDiskCache != null)
                        mDiskCache.SaveToDisk(mProfilesByServer);

                    return true;
                }
            }

            /// <summary>
            /// Needs an exact key match, ignoring case, plus matching WorkingMode and
            /// SecurityConfig, so an out-of-date copy of the profile removes nothing. There is no
            /// cloud-equivalence fallback here.
            /// </summary>
            internal bool TryRemove(ServerProfile profile)
            {
                lock (mSyncLock)
                {
                    if (mDiskCache != null)
                        mDiskCache.UpdateFromDiskIfNeeded(mProfilesByServer);

                    ServerProfile existingProfile;
                    if (!mProfilesByServer.TryGetValue(profile.Server, out existingProfile))
                        return false;

                    if (!IsSameProfile(profile, existingProfile))
                        return false;

                    if (!mProfilesByServer.Remove(existingProfile.Server))
                        return false;

                    if (mDiskCache != null)
                        mDiskCache.SaveToDisk(mProfilesByServer);

                    return true;
                }
            }

            /// <summary>
            /// Removes whatever profile sits under server or an equivalent cloud server, whatever
            /// its mode or config, and reports the key actually removed.
            /// </summary>
            internal bool TryRemoveByServer(
                string server,
                BuildPlasticServer buildPlasticServer,
                out string removedServer)
            {
                lock (mSyncLock)
                {
                    if (mDiskCache != null)
                        mDiskCache.UpdateFromDiskIfNeeded(mProfilesByServer);

                    ServerProfile existingProfile;
                    if (!mProfilesByServer.TryGetValue(server, out existingProfile))
                    {
                        // if the exact profile was not found, try with the 
                        // equivalent server
                        string storedServerEquivalent = GetStoredProfileServer(
                            server,
                            mProfilesByServer.Keys,
                            buildPlasticServer);

                        if (storedServerEquivalent == null ||
                            !mProfilesByServer.TryGetValue(
                                storedServerEquivalent, out existingProfile))
                        {
                            removedServer = null;
                            return false;
                        }
                    }

                    mProfilesByServer.Remove(existingProfile.Server);

                    removedServer = existingProfile.Server;

                    if (mDiskCache != null)
                        mDiskCache.SaveToDisk(mProfilesByServer);

                    return true;
                }
            }

            /// <summary>
            /// Returns a copy, so callers may sort or extend it without touching the cache.
            /// </summary>
            internal List<ServerProfile> GetProfiles()
            {
                lock (mSyncLock)
                {
                    if (mDiskCache != null)
                        mDiskCache.UpdateFromDiskIfNeeded(mProfilesByServer);

                    return new List<ServerProfile>(mProfilesByServer.Values);
                }
            }

            internal List<string> GetServers()
            {
                lock (mSyncLock)
                {
                    if (mDiskCache != null)
                        mDiskCache.UpdateFromDiskIfNeeded(mProfilesByServer);

                    return new List<string>(mProfilesByServer.Keys);
                }
            }

            /// <summary>
            /// Does not sync from or write to the file. ProfileManager calls it only on the
            /// memory-only temporary cache.
            /// </summary>
            internal void Clear()
            {
                lock (mSyncLock)
                {
                    mProfilesByServer.Clear();
                }
            }

            /// <summary>
            /// Server names are compared ignoring case, and SecurityConfig is compared exactly.
            /// </summary>
            static bool IsSameProfile(ServerProfile profile, ServerProfile storedProfile)
            {
                return profile.WorkingMode == storedProfile.WorkingMode && 
                       profile.SecurityConfig == storedProfile.SecurityConfig &&
                       profile.Server.Equals(storedProfile.Server, StringComparison.OrdinalIgnoreCase);
            }

            /// <summary>
            /// Only cloud servers have equivalents, so a non-cloud URL returns null without
            /// scanning. Otherwise each stored key is parsed in turn, and the first one that
            /// EqualsTo reports as the same server is returned with its stored spelling.
            /// </summary>
            static string GetStoredProfileServer(
                string serverUrl,
                IEnumerable<string> storedServers,
                BuildPlasticServer buildPlasticServer)
            {
                PlasticServer server = buildPlasticServer.FromString(serverUrl);

                if (!server.IsCloud)
                    return null;

                // use the stored server that represents the same cloud server,
                // instead of using the equivalent one
                foreach (string storedServer in storedServers)
                {
                    if (server.EqualsTo(buildPlasticServer.FromString(storedServer)))
                        return storedServer;
                }

                return null;
            }

            readonly DiskCache mDiskCache;
            readonly object mSyncLock = new object();
            /// <summary>
            /// Keys ignore case, so server names that differ only in case share one entry.
            /// </summary>
            readonly Dictionary<string, ServerProfile> mProfilesByServer =
                new Dictionary<string, ServerProfile>(StringComparer.OrdinalIgnoreCase);
        }

        static readonly ILog mLog = LogManager.GetLogger("ServerProfile");

        readonly BuildPlasticServer mBuildPlasticServer;

        readonly ProfilesCache mTemporaryProfiles;
        readonly ProfilesCache mPersistentProfiles;
    }
}
