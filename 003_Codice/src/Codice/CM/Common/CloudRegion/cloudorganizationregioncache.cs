/*
 * Keeps an in-memory list of organization-to-region entries backed by a text file, so a cloud
 * server's region can be looked up locally. The constructor and SwapFile load the list through
 * Store.FromFile; the add and remove methods change it and then rewrite the whole file with
 * Store.ToFile. Each public instance method locks the list object itself, so lookups, reloads and
 * file writes of one cache instance run one at a time. Entries are keyed by Organization, compared
 * ordinally ignoring case; lookups by server build that key from the server's organization and
 * cloud alias.
 */
using System.Collections.Generic;
using System;

using Codice.LogWrapper;
using System.IO;
using System.Text;

namespace Codice.CM.Common.CloudRegion
{
    public class CloudOrganizationRegionCache
    {
        /// <summary>
        /// A missing or unreadable file gives an empty cache rather than an error.
        /// </summary>
        public CloudOrganizationRegionCache(string regionConfFile)
        {
            mRegionConfFile = regionConfFile;
            mOrganizationRegionList = Store.FromFile(regionConfFile);
        }

        public void SwapFile(string regionConfFile)
        {
            lock (mOrganizationRegionList)
            {
                // Paths are compared ordinally, so a path differing only in case counts as a new
                // file and triggers a reload.
                if (String.Compare(regionConfFile, mRegionConfFile, StringComparison.Ordinal) == 0)
                    return;

                // Entries from the previous file are dropped, not merged, and the new file is only
                // read here, not written.
                mOrganizationRegionList.Clear();
                mOrganizationRegionList.AddRange(Store.FromFile(regionConfFile));

                mRegionConfFile = regionConfFile;
            }
        }

        public void AddToCacheAndSaveToFile(CloudOrganizationRegion newEntry)
        {
            lock (mOrganizationRegionList)
            {
                CloudOrganizationRegion cachedEntry;

                // The first entry with the same organization, ignoring case, is the one replaced,
                // so adding does not create a second entry for that organization.
                if (TryFindOrgInLockedList(mOrganizationRegionList, newEntry.Organization, out cachedEntry))
                {
                    //We already have cached this entry and is already up to date
                    if (IsUpToDate(newEntry, cachedEntry))
                        return;

                    //We already have cached this entry, but it's old. We need to substitute it.
                    mOrganizationRegionList.Remove(cachedEntry);
                }

                //We don't have it cached.
                //Cache the entry and save the file.
                mOrganizationRegionList.Add(newEntry);
                // The full list is rewritten on every change while the lock is held, so writes
                // from one instance cannot interleave.
                Store.ToFile(mRegionConfFile, mOrganizationRegionList);
            }
        }

        /// <summary>
        /// Drops the entry for the server's organization and rewrites the file; an unknown server
        /// leaves both the list and the file untouched.
        /// </summary>
        public void RemoveFromCacheAndSaveToFile(PlasticPipe.PlasticServer cloudServer)
        {
            lock (mOrganizationRegionList)
            {
                CloudOrganizationRegion cachedEntry;
                if (!TryFindOrgInLockedList(mOrganizationRegionList,
                    BuildStableKey(cloudServer), out cachedEntry))
                {//We don't have it at all. Just don't do anything.
                    return;
                }

                //We do have the entry. Remove from the list and save.
                mOrganizationRegionList.Remove(cachedEntry);
                Store.ToFile(mRegionConfFile, mOrganizationRegionList);
            }
        }

        /// <summary>
        /// Returns false with region null when nothing matches; the file is not reread, so outside
        /// edits are seen only after swapping to another path or building a new cache.
        /// </summary>
        public bool TryResolveFromCache(PlasticPipe.PlasticServer cloudServer, out CloudOrganizationRegion region)
        {
            lock (mOrganizationRegionList)
            {
                return TryFindOrgInLockedList(mOrganizationRegionList,
                    BuildStableKey(cloudServer),
                    out region);
            }
        }

        /// <summary>
        /// Linear scan returning the first entry whose Organization equals the key ignoring case;
        /// callers hold the list lock.
        /// </summary>
        static bool TryFindOrgInLockedList(List<CloudOrganizationRegion> list, string key, out CloudOrganizationRegion region)
        {
            foreach (CloudOrganizationRegion candidate in list)
            {
                if (string.Compare(candidate.Organization, key, StringComparison.OrdinalIgnoreCase) == 0)
                {
                    region = candidate;
                    return true;
                }
            }

            region = null;
            return false;
        }

        /// <summary>
        /// Lookups hit only when the stored Organization text equals this key, ignoring case.
        /// </summary>
        static string BuildStableKey(PlasticPipe.PlasticServer plasticServer)
        {
            return CloudServer.BuildFullyQualifiedName(plasticServer.Organization, plasticServer.CloudAlias);
        }

        /// <summary>
        /// IsEncrypted is not compared, so a new entry differing only in that flag counts as up to
        /// date and is not saved.
        /// </summary>
        static bool IsUpToDate(CloudOrganizationRegion newEntry, CloudOrganizationRegion cachedEntry)
        {
            return newEntry.Server.Equals(cachedEntry.Server) &&
                   newEntry.WebServer.Equals(cachedEntry.WebServer) &&
                   newEntry.Version == cachedEntry.Version;
        }

        string mRegionConfFile;
        readonly List<CloudOrganizationRegion> mOrganizationRegionList;

        static ILog mLog = LogManager.GetLogger("CloudOrganizationRegion");

        /// <summary>
        /// Text format: one entry per line as space-separated key=value pairs, with lines starting
        /// with // treated as comments.
        /// </summary>
        public static class Store
        {
            public static List<CloudOrganizationRegion> FromFile(string filePath)
            {
                // A missing file is not logged and gives an empty list.
                if (!File.Exists(filePath))
                {
                    return new List<CloudOrganizationRegion>();
                }

                // Any read or parse exception, including a key repeated on one line, discards the
                // whole file and yields an empty list.
                try
                {
                    using (StreamReader reader = File.OpenText(filePath))
                    {
                        return Read.FromTextReader(filePath, reader);
                    }
                }
                catch (System.Exception e)
                {
                    mLog.WarnFormat("Can't read region config from file {0}. {1}", filePath, e.Message);
                    return new List<CloudOrganizationRegion>();
                }
            }

            /// <summary>
            /// Unlike FromFile, exceptions here reach the caller.
            /// </summary>
            public static List<CloudOrganizationRegion> FromString(string input)
            {
                using (TextReader reader = new StringReader(input))
                {
                    return Read.FromTextReader("textReader", reader);
                }
            }

            /// <summary>
            /// Overwrites the file; the header lines start with // so FromTextReader skips them on
            /// reload.
            /// </summary>
            public static void ToFile(string filePath, List<CloudOrganizationRegion> list)
            {
                using (TextWriter writer = new StreamWriter(filePath))
                {
                    writer.WriteLine("// This file is automatically generated by plastic to store the cloud region where every organization you use is stored");
                    writer.WriteLine("// The format is:");
                    writer.WriteLine("// organization=org_name server=server version=version_number encrypted=true|false webserver=webserver");
                    writer.WriteLine("// Example:");
                    writer.WriteLine("// organization=myorg@cloud server=region-cloud.example:7777 version=2 encrypted=true webserver=https://region-cloud.example:6666");

                    StringBuilder sb = new StringBuilder();
                    foreach (CloudOrganizationRegion region in list)
                    {
                        Clear(sb);
                        sb.Append("organization=").Append(region.Organization);
                        sb.Append(" server=").Append(region.Server);
                        sb.Append(" version=").Append(region.Version);
                        // A bool appends as True or False, which Boolean.TryParse reads back since
                        // it ignores case.
                        sb.Append(" encrypted=").Append(region.IsEncrypted);
                        // An empty WebServer is left out, matching the reader, which treats
                        // webserver as optional.
                        if (!String.IsNullOrEmpty(region.WebServer))
                            sb.Append(" webserver=").Append(region.WebServer);

                        writer.WriteLine(sb.ToString());
                    }
                }
            }

            /// <summary>
            /// Setting Length to zero reuses the same builder for each line.
            /// </summary>
            static void Clear(StringBuilder sb)
            {
                sb.Length = 0;
            }

            static class Read
            {
                internal static List<CloudOrganizationRegion> FromTextReader(string filePath, TextReader reader)
                {
                    List<CloudOrganizationRegion> retList = new List<CloudOrganizationRegion>();

                    string contentLine;
                    while ((contentLine = reader.ReadLine()) != null)
                    {
                        CloudOrganizationRegion parsedLine = ParseLine(filePath, contentLine);
                        if (parsedLine == null)
                            continue;

                        retList.Add(parsedLine);
                    }

                    return retList;
                }

                private static CloudOrganizationRegion ParseLine(string filePath, string line)
                {
                    // Comment?
                    if (line.Trim().StartsWith("//"))
                    {
                        return null;
                    }

                    Dictionary<string, string> parser = new Dictionary<string, string>(5);
                    CloudOrganizationRegion retRegion;

                    // Tokens are split on single spaces: an empty line gives one token and fails
                    // the count check, and a doubled space gives an empty token that fails the
                    // key=value check.
                    string[] tokens = line.Split(' ');

                    // Four is the number of required keys; the optional webserver makes five.
                    if (tokens.Length < 4)
                    {
                        mLog.WarnFormat("Can't parse {0}. Line '{1}'", filePath, line);
                        return null;
                    }

                    List<string> expectedKeys = new List<string> { "organization", "server", "version", "encrypted" };
                    List<string> allPossibleKeys = new List<string>(expectedKeys);
                    allPossibleKeys.Add("webserver");

                    // Parse every token separated by a space character
                    foreach (string pair in tokens)
                    {
                        // Only the text between the first and second '=' is kept as the value, so
                        // "webserver=a=b" stores "a".
                        string[] keyValueTokens = pair.Split('=');
                        if (keyValueTokens.Length < 2)
                        {
                            mLog.WarnFormat("Can't parse {0}. Line '{1}'. This key/pair is wrongly formatted: {2}", filePath, line, pair);
                            return null;
                        }

                        if (String.IsNullOrEmpty(keyValueTokens[0]) || String.IsNullOrEmpty(keyValueTokens[1]))
                        {
                            mLog.WarnFormat("Can't parse {0}. Line '{1}'. One of the sides of this key/pair is empty: {2}", filePath, line, pair);
                            return null;
                        }

                        // Keys are matched lower-cased, so ORGANIZATION=x is accepted; values keep
                        // their case.
                        if (!allPossibleKeys.Contains(keyValueTokens[0].ToLower()))
                        {
                            mLog.WarnFormat("Can't parse {0}. Line '{1}'. This key is incorrect: {2}", filePath, line, pair);
                            return null;
                        }

                        // Add throws on a key repeated in the same line.
                        parser.Add(keyValueTokens[0].ToLower(), keyValueTokens[1]);
                    }

                    foreach (string expectedKey in expectedKeys)
                    {
                        if (!parser.ContainsKey(expectedKey))
                        {
                            mLog.WarnFormat("Can't parse {0}. Line '{1}'. The following key is not defined: {2}", filePath, line, expectedKey);
                            return null;
                        }
                    }

                    retRegion = new CloudOrganizationRegion();

                    retRegion.Organization = parser["organization"];
                    retRegion.Server = parser["server"];
                    // WebServer stays null when the line has no webserver key.
                    parser.TryGetValue("webserver", out retRegion.WebServer);

                    //Parse version
                    if (!Int32.TryParse(parser["version"], out retRegion.Version))
                    {
                        mLog.WarnFormat("Can't parse {0}. Line '{1}'. Version can't be parsed correctly", filePath, line);
                        return null;
                    }

                    //Parse isEncrypted
                    if (!Boolean.TryParse(parser["encrypted"], out retRegion.IsEncrypted))
                    {
                        mLog.WarnFormat("Can't parse {0}. Line '{1}'. IsEncrypted can't be parsed correctly", filePath, line);
                        return null;
                    }

                    return retRegion;
                }
            }
        }
    }
}
