/*
 * Reads and writes small sync settings files under a storage folder. Repository settings go in
 * "{type}.repository.conf" as a bare URL. Branch settings go in "{type}.{branchId}.branch.conf" as
 * url|rootPath|guid|int. P4 multibranch settings go in "p4.repository.conf" as url|main|branches.
 * The last pulled changelist goes in "p4.last.conf". Readers return null, or 0 for the changelist,
 * when the file is missing. ShaConverter turns 40-character lowercase hex SHA-1 strings into
 * 20-byte arrays and back through a lookup table.
 */
using System;
using System.IO;

namespace Codice.Client.BaseCommands.Sync.Storage
{
    internal static class SettingsStorage
    {
        internal static SyncSettings GetRepositorySettings(string storagePath, string type)
        {
            string reposFile = Path.Combine(storagePath, string.Format(REPO_SETTINGS_FILE, type));

            if (!File.Exists(reposFile))
                return null;

            // The whole file text, untrimmed, is taken as the URL.
            string repoUrl = File.ReadAllText(reposFile);
            SyncSettings settings = new SyncSettings(repoUrl);
            settings.Type = type;
            return settings;
        }

        internal static SyncSettings GetBranchSettings(string storagePath, long branchId, string type)
        {
            string branchFile = Path.Combine(storagePath, string.Format(BRANCH_SETTINGS_FILE, type, branchId));

            if (!File.Exists(branchFile))
                return null;

            string content = File.ReadAllText(branchFile);
            return ParseBranchSettings(type, content);
        }

        internal static SyncSettings GetP4MultibranchSettings(string storagePath)
        {
            // This is the same file that GetRepositorySettings reads for type "p4", but here its
            // content is three '|'-separated fields.
            string configPath = Path.Combine(storagePath, string.Format(REPO_SETTINGS_FILE, "p4"));

            if (!File.Exists(configPath))
                return null;

            string p4Content = File.ReadAllText(configPath);

            if (string.IsNullOrEmpty(p4Content))
                return null;

            // A non-empty file with fewer than three '|'-separated parts throws
            // IndexOutOfRangeException on the indexing below.
            string[] repoProperties = p4Content.Split(new char[] { '|' });
            SyncSettings syncSettings = new SyncSettings (repoProperties[0]);
            syncSettings.Type = "p4multibranch";
            syncSettings.P4MainBranchFolder = repoProperties[1];
            syncSettings.P4BranchesFolder = repoProperties[2];

            return syncSettings;
        }

        internal static int GetP4MultibranchLastPulledChangelist(string storagePath)
        {
            string configPath = Path.Combine(storagePath, P4_LAST_PULLED_FILE);

            if (!File.Exists(configPath))
                return 0;

            int lastCsetId;
            // A missing file or non-integer content both give 0.
            if (!int.TryParse(File.ReadAllText(configPath), out lastCsetId))
                return 0;

            return lastCsetId;
        }

        internal static void SaveRepositorySettings(string storagePath, SyncSettings settings)
        {
            string configPath = Path.Combine(storagePath, string.Format(REPO_SETTINGS_FILE, settings.Type));

            // Only the URL is persisted; the rest of settings is not stored in this file.
            string fileContent = settings.Repository.Url;

            File.WriteAllText(configPath, fileContent);
        }

        internal static void SaveBranchSettings(string storagePath, long branchId, SyncSettings settings)
        {
            string configPath = Path.Combine(storagePath, string.Format(BRANCH_SETTINGS_FILE, settings.Type, branchId));

            // The field order must match ParseBranchSettings. The Guid is written in its default
            // string form, which new Guid(string) parses back.
            string content = string.Format("{0}|{1}|{2}|{3}",
                    settings.Repository.Url,
                    settings.RootPath,
                    settings.LastSyncedCset,
                    settings.LastForeignCset);

            File.WriteAllText(configPath, content);
        }

        internal static void SaveP4MultibranchSettings(string storagePath, string url, string mainBranchFolder, string branchesFolder)
        {
            string configPath = Path.Combine(storagePath, string.Format(REPO_SETTINGS_FILE, "p4"));
            string content = string.Join("|", new string[]{ url, mainBranchFolder, branchesFolder});

            File.WriteAllText(configPath, content);
        }

        internal static void SaveP4MultibranchLastPulledChangelist(string storagePath, int changelistId)
        {
            string configPath = Path.Combine(storagePath, P4_LAST_PULLED_FILE);

            File.WriteAllText(configPath, changelistId.ToString());
        }

        /// <summary>
        /// Example "u|/r|&lt;guid&gt;|15": url "u", root "/r", LastSyncedCset from the guid text,
        /// LastForeignCset 15. Missing fields throw IndexOutOfRangeException; a bad guid or number
        /// throws FormatException.
        /// </summary>
        internal static SyncSettings ParseBranchSettings(string type, string content)
        {
            string[] items = content.Split('|');
            SyncSettings settings = new SyncSettings(items[0]);
            settings.RootPath = items[1];
            settings.LastSyncedCset = new Guid(items[2]);
            settings.LastForeignCset = int.Parse(items[3]);
            settings.Type = type;
            return settings;
        }

        private const string P4_LAST_PULLED_FILE = "p4.last.conf";
        private const string REPO_SETTINGS_FILE = "{0}.repository.conf";
        private const string BRANCH_SETTINGS_FILE = "{0}.{1}.branch.conf";
    }

    public static class ShaConverter
    {
        /// <summary>
        /// Get the binary ID from a SHA1 string.
        /// <para>
        /// This code MUST be super fast, as we call it in revision walking paths.
        /// </para>
        /// </summary>
        /// <param name="sha">sha string</param>
        /// <param name="bytes">dump byte array</param>
        /// <exception cref="System.ArgumentException">Thrown if the bytes array is not RAW_SIZE length</exception>
        public static void GetBytes(string sha, byte[] bytes)
        {
            if (bytes.Length != RAW_SIZE)
                throw new ArgumentException("bytes");

            // Odd-length input is padded with a '0' nibble. Example "abc" becomes "abc0", giving
            // 0xAB, 0xC0 in bytes[0..1]; the remaining bytes are left untouched.
            if ((sha.Length & 1) == 1)
                sha += "0";

            // Each pass consumes two chars, since i is advanced once inside the body and once by
            // the loop. i is then odd, so i>>1 is the byte index: i=1 gives 0, i=3 gives 1.
            for (int i = 0; i < sha.Length; i++)
            {
                int r = ByteConverter(sha[i++]) << 4;
                int r2 = ByteConverter(sha[i]);
                bytes[i >> 1] = (byte)(r + r2);
            }
        }

        internal static byte[] GetBytes(string sha)
        {
            byte[] result = new byte[RAW_SIZE];
            GetBytes(sha, result);
            return result;
        }

        /// <summary>
        /// Each byte becomes two lowercase hex chars, high nibble first; 0xC0 gives "c0".
        /// </summary>
        internal static string GetSha(byte[] id)
        {
            if (id == null || id.Length != RAW_SIZE)
                throw new ArgumentException("id");

            char[] r = new char[HEX_SIZE];
            for (int i = 0; i < HEX_SIZE; ++i)
            {
                int j = i >> 1;
                byte v = (byte)(id[j] >> 4);
                r[i++] = hexDigits[v];
                v = (byte)(id[j] & 0xf);
                r[i] = hexDigits[v];
            }
            return new string(r);
        }

        static readonly byte[] reverseHexDigits = BuildReverseHexDigits();

        const string hexDigits = "0123456789abcdef";

        internal const int RAW_SIZE = 20;
        private const int HEX_SIZE = 40;

        /// <summary>
        /// Indexes are char minus '0', so the table spans '0' (0) to 'f' (54). '0'-'9' map to 0-9
        /// and 'a'-'f' (49-54) to 10-15; every other slot, including 'A'-'F', stays 0.
        /// </summary>
        static byte[] BuildReverseHexDigits()
        {
            byte[] r = new byte[55];
            for (int n = 0; n < 10; n++)
                r[n] = (byte)n;
            for (int n = 10; n < 16; n++)
                r[n + 'a' - '0' - 10] = (byte)n;
            return r;
        }

        private static byte ByteConverter(int i)
        {
            return reverseHexDigits[i - '0'];
        }
    }
}
