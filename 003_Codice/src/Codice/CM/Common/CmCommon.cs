/*
 * Provides shared helpers and serializable data types: zlib compression of pooled byte buffers,
 * parsing of cloud server and project names, recognition of internal attribute names and ids, UI
 * language selection, and reading of keyed help text files. Compression runs from
 * TryCompressUsingBufferPool through IsCompressionNeeded, GetInitialCompressedLength and
 * TryCompressWithZlib, and swaps buffers with the caller's pool on success. Most of the rest are
 * info classes rooted at ObjectInfo, whose equality checks are layered: owner, then repository id
 * and object id, while RepositoryInfo compares by GUID alone. Static state includes a per-thread
 * call context and a lazily built language table.
 */
using System;
using System.Collections.Generic;


namespace Codice.CM.Common
{
    /// <summary>
    /// Compression helpers; data shorter than THRESHOLD_SIZE (256 bytes) or with a type other than
    /// ZLib is never compressed.
    /// </summary>
    public static class Compression
    {
        /// <summary>
        /// On success, dataBuffer holds the compressed bytes, dataLength their count, and the old
        /// buffer has gone back to the pool, so dataBuffer must have been taken from the same pool.
        /// On false, dataBuffer and dataLength are left as they were and the scratch buffer is
        /// returned.
        /// </summary>
        public static bool TryCompressUsingBufferPool(
            EnumCompressionType compressionType,
            ref byte[] dataBuffer,
            ref int dataLength,
            Codice.Utils.Buffers.FlexibleBufferPool bufferPool)
        {
            if (!IsCompressionNeeded(compressionType, dataLength))
                return false;

            // Capacity starts at the estimate and is passed by ref to zlib, which overwrites it
            // with the bytes actually written.
            int maxCompressedLength = GetInitialCompressedLength(dataLength);
            byte[] compressed = bufferPool.TakeBuffer(maxCompressedLength, 0);

            try
            {
                // A false result covers zlib errors, an output that did not fit, and output no
                // smaller than the input.
                if (!TryCompressWithZlib(
                        dataBuffer, dataLength,
                        compressed, ref maxCompressedLength))
                {
                    bufferPool.ReturnBuffer(compressed);
                    return false;
                }

                // From here on maxCompressedLength is the real compressed size, not the estimate.
                dataLength = maxCompressedLength;

                // The compressed length is actually smaller than originally recorded,
                // consider releasing the extra bytes by shrinking the buffer
                int expectedBufferSize = bufferPool.CalculateBufferSizeForSize(maxCompressedLength);
                // The pool may round sizes up; if the scratch buffer already has the size the pool
                // would pick for the compressed length, it becomes the caller's buffer.
                if (compressed.Length == expectedBufferSize)
                {
                    // Exact buffer size returned, return the old one and use this one
                    bufferPool.ReturnBuffer(dataBuffer);
                    dataBuffer = compressed;
                    return true;
                }

                // If the original buffer (previously called dataBuffer) is the optimal one for that amount,
                // then reuse it
                if (dataBuffer.Length == expectedBufferSize)
                {
                    // Otherwise, if the caller's buffer already has the right pooled size, the
                    // compressed bytes are copied back into it in place and the scratch buffer is
                    // released.
                    System.Buffer.BlockCopy(compressed, 0, dataBuffer, 0, maxCompressedLength);
                    bufferPool.ReturnBuffer(compressed);
                    return true;
                }

                // Nothing matches, perform a different clean up
                bufferPool.ReturnBuffer(dataBuffer);
                // Neither buffer fits, so a third buffer of the right size is taken and both of
                // the others are returned.
                dataBuffer = bufferPool.TakeBuffer(maxCompressedLength, 0);
                System.Buffer.BlockCopy(compressed, 0, dataBuffer, 0, maxCompressedLength);
                bufferPool.ReturnBuffer(compressed);
                return true;
            }
            catch
            {
                // Only the scratch buffer is released on an exception; it is rethrown unchanged.
                bufferPool.ReturnBuffer(compressed);
                throw;
            }
        }

        /// <summary>
        /// Example: ZLib with 100 bytes gives false because of the threshold; ZLib with 1000 bytes
        /// gives true; None gives false at any size.
        /// </summary>
        public static bool IsCompressionNeeded(
            EnumCompressionType compressionType,
            int dataLength)
        {
            if (compressionType == EnumCompressionType.None)
                return false;

            if (dataLength < THRESHOLD_SIZE)
                return false;

            return (compressionType == EnumCompressionType.ZLib);
        }

        /// <summary>
        /// Upper bound for the zlib output: the input grown by 0.1%, rounded up, plus 12 bytes;
        /// 10000 input bytes give roughly 10022.
        /// </summary>
        public static int GetInitialCompressedLength(int dataLength)
        {
            return ((int)Math.Ceiling(dataLength * 1.001f)) + 12;
        }

        /// <summary>
        /// dstLen is in/out: the capacity of compressedData on entry and the compressed size on
        /// success; compression uses the fastest level.
        /// </summary>
        public static bool TryCompressWithZlib(
            byte[] data,
            int dataLength,
            byte[] compressedData,
            ref int dstLen)
        {
            // Repeats the size check so direct callers also skip tiny inputs.
            if (dataLength < THRESHOLD_SIZE)
                return false;

            Codice.CM.Common.Zlib.Types.ZLibError res =
                Codice.CM.Common.Zlib.ZLib.CompressWithLevel(
                    compressedData, ref dstLen,
                    data, dataLength,
                    Codice.CM.Common.Zlib.Types.ZLibCompressionLevel.Z_BEST_SPEED);

            // Any zlib error other than a full output buffer fails at once.
            if (res != Codice.CM.Common.Zlib.Types.ZLibError.Z_OK &&
                res != Codice.CM.Common.Zlib.Types.ZLibError.Z_BUF_ERROR)
                return false;

            // Dst buffer was too small or compression didn't reduce the size
            if (dstLen >= dataLength ||
                res == Codice.CM.Common.Zlib.Types.ZLibError.Z_BUF_ERROR)
            {
                // Compression that does not shrink the data, e.g. 300 bytes in and 300 or more
                // out, is reported as failure so the caller keeps the original.
                return false;
            }

            return true;
        }

        /// <summary>
        /// Returns the number of bytes written to output; 0 means nothing was decompressed, and no
        /// bytes are copied for EnumCompressionType.None.
        /// </summary>
        public static int Uncompress(EnumCompressionType compression, byte[] input, int inputLen, byte[] output)
        {
            if (input.Length == 0 || inputLen == 0)
                return 0;

            if (compression == EnumCompressionType.None)
                return 0;

            if (compression == EnumCompressionType.ZLib)
            {
                // output must be large enough for the whole result; a too-small buffer makes zlib
                // return an error, which is thrown below.
                int dstLen = output.Length;

                Codice.CM.Common.Zlib.Types.ZLibError res = Codice.CM.Common.Zlib.ZLib.Uncompress(output, ref dstLen, input, inputLen);
                if (res != Codice.CM.Common.Zlib.Types.ZLibError.Z_OK)
                {
                    // The exception message is the zlib error name.
                    throw new System.Exception(res.ToString());
                }

                return dstLen;
            }

            // Compression types other than None and ZLib also yield 0.
            return 0;
        }

        // If data is shorter than this threshold then don't attempt compression
        // Don't compress blob with lenght less than THRESHOLD_SIZE
        private const int THRESHOLD_SIZE = 256;
    }

    public static class Constants
    {
        /// <summary>
        /// Shown by RevisionInfo.ChangesetToString in place of a changeset number for checked-out
        /// revisions.
        /// </summary>
        public const string REVNO_CO = "CO";

        /// <summary>
        /// Two distinct markers: NO_TRANSACTION has a fixed GUID, while IMPLICIT_TRANSACTION is
        /// Guid.Empty.
        /// </summary>
        public static readonly Guid NO_TRANSACTION = new Guid("{1c683ebb-28f8-47e6-becc-2037b00cd9d0}");
        public static readonly Guid IMPLICIT_TRANSACTION = Guid.Empty;
    }

    /// <summary>
    /// Cloud servers are written as "organization@alias", e.g. "acme@cloud".
    /// </summary>
    public static class CloudServer
    {
        public const char Separator = '@';

        public const string DefaultAlias = "cloud";
        public const string ChinaAlias = "cloud.cn";
        public const string UnityAlias = "unity";

        public static readonly string[] Aliases = new string[] {
            DefaultAlias,
            ChinaAlias,
            UnityAlias };
        public static readonly string[] AtCloudAliases = new string[] {
            CloudServer.Separator + DefaultAlias ,
            CloudServer.Separator + ChinaAlias ,
            CloudServer.Separator + UnityAlias };

        public static string BuildFullyQualifiedName(string orgName, string cloudAlias)
        {
            return orgName + CloudServer.Separator + cloudAlias;
        }

        public static bool IsCloudServer(string server)
        {
            if (string.IsNullOrEmpty(server))
                return false;

            if (server.IndexOf(Separator) == -1)
                return false;

            foreach (string alias in AtCloudAliases)
            {
                if (server.EndsWith(alias))
                    return true;
            }

            return false;
        }

        public static bool IsUnityOrganization(string server)
        {
            if (string.IsNullOrEmpty(server))
                return false;
            if (server.IndexOf(Separator) == -1)
                return false;
            if (!server.EndsWith(UnityAlias))
                return false;
            return true;
        }

        /// <summary>
        /// Needs exactly one '@': "studio@unity" gives "studio", while "a@b@unity" gives false and
        /// a null slug.
        /// </summary>
        public static bool TryGetUnitySlug(string server, out string organizationSlug)
        {
            organizationSlug = null;
            if (string.IsNullOrEmpty(server))
                return false;
            if (server.IndexOf(Separator) == -1)
                return false;
            if (!server.EndsWith(UnityAlias))
                return false;

            // Split on '@' yields two pieces only when there is a single separator.
            string[] splittedServer = server.Split(Separator);
            if (splittedServer.Length != 2)
                return false;

            organizationSlug = splittedServer[0];
            return true;
        }

        public static bool IsGenesisOrgId(string server)
        {
            string unused;
            return TryGetGenesisOrgId(server, out unused);
        }

        public static bool TryGetGenesisOrgId(string server, out string organizationId)
        {
            organizationId = null;

            if (string.IsNullOrEmpty(server))
                return false;

            if (server.IndexOf(Separator) == -1)
                return false;

            // Only the first character is checked for a digit; the rest of the id is not
            // validated.
            if (!char.IsDigit(server[0]))
                return false;

            if (!server.EndsWith(DefaultAlias))
                return false;

            string[] splittedServer = server.Split(Separator);
            if (splittedServer.Length != 2)
                return false;

            organizationId = splittedServer[0];
            return true;
        }

        /// <summary>
        /// Non-cloud names, including null, come back unchanged; for "acme@cloud" the result is
        /// "acme".
        /// </summary>
        public static string GetOrganizationName(string serverName)
        {
            if (!IsCloudServer(serverName))
                return serverName;

            string[] pieces = serverName.Split(Separator);
            return pieces[0]; // organization name
        }
    }

    public static class CloudProjectRepository
    {
        public const char Separator = '/';

        /// <summary>
        /// Example: "game/main" gives "game", "a/b/c" gives "a", and "main" or null gives an empty
        /// string.
        /// </summary>
        public static string GetProjectName(string repository)
        {
            if (string.IsNullOrEmpty(repository))
                return string.Empty;

            string[] pieces = repository.Split(Separator);
            return (pieces.Length > 1) ? pieces[0] : string.Empty;
        }

        /// <summary>
        /// Inverse of GetProjectName for two-part names: ("game", "main") gives "game/main".
        /// </summary>
        public static string BuildFullyQualifiedName(string projectName, string repName)
        {
            return projectName + Separator + repName;
        }
    }

    /// <summary>
    /// Names and GUIDs of attributes kept for internal use; each nested class pairs a name with its
    /// GUID.
    /// </summary>
    public static class InternalAttributes
    {
        public static class HiddenBranch
        {
            public const string Name = "@HIDDEN_BRANCH";
            public static readonly Guid Guid = new Guid("{42a1e37d-d9f4-4ed4-b4d0-3f16cff245ba}");
        }

        public static class TreesSecurityTimestamp
        {
            public const string Name = "@TREES_SECURITY_TIMESTAMP";
            public static readonly Guid Guid = new Guid("{f3a7c6e8-9d1b-4f3c-a4d0-5e7b2e4a6c9f}");
        }

        public static class RepositoryHashingAlgorithm
        {
            public const string Name = "@REPOSITORY_HASHING_ALGORITHM";
            public static readonly Guid Guid = new Guid("{502566b9-79c8-4add-a0da-b81494af07df}");
        }

        public static class WorkbenchSyncChangeset
        {
            public const string Name = "@WORKBENCH_SYNC_CHANGESET";
            public static readonly Guid Guid = new Guid("{7e1f4a3c-9b8d-4c2e-a5f6-3d7b8e9c1f4a}");
        }

        public static class WorkbenchCheckinGate
        {
            public const string Name = "@WORKBENCH_CHECKIN_GATE";
            public static readonly Guid Guid = new Guid("{f3a46852-18ee-4682-a9fc-6adab9ae5cdf}");
        }

        public static class WorkbenchVerifiedChangeset
        {
            public const string Name = "@WORKBENCH_VERIFIED_CHANGESET";
            public static readonly Guid Guid = new Guid("{d7bdc5d2-f786-43fb-870a-b9f02cc8d879}");
        }

        /// <summary>
        /// Checks against all six GUIDs below; a new nested attribute must also be added here and
        /// to the name overload.
        /// </summary>
        public static bool IsInternal(Guid guid)
        {
            return
                guid == HiddenBranch.Guid ||
                guid == TreesSecurityTimestamp.Guid ||
                guid == RepositoryHashingAlgorithm.Guid ||
                guid == WorkbenchSyncChangeset.Guid ||
                guid == WorkbenchCheckinGate.Guid ||
                guid == WorkbenchVerifiedChangeset.Guid;
        }

        /// <summary>
        /// Exact, case-sensitive string comparison; a null name returns false.
        /// </summary>
        public static bool IsInternal(string name)
        {
            return
                name == HiddenBranch.Name ||
                name == TreesSecurityTimestamp.Name ||
                name == RepositoryHashingAlgorithm.Name ||
                name == WorkbenchSyncChangeset.Name ||
                name == WorkbenchCheckinGate.Name ||
                name == WorkbenchVerifiedChangeset.Name;
        }
    }

    public static class WellKnownGuids
    {
        public static readonly Guid MainBranch = new Guid("{5fc2d7c8-05e1-4987-9dd9-74eaec7c27eb}");
    }

    [Serializable]
    public class Credentials
    {
        /// <summary>
        /// Plain pair of the user identity and its working mode.
        /// </summary>
        public SEID User;
        public SEIDWorkingMode Mode;

        public Credentials (SEID user, SEIDWorkingMode mode)
        {
            User = user;
            Mode = mode;
        }
    }

    /// <summary>
    /// Holds the call context for the current thread only.
    /// </summary>
    static class CurrentThreadCC
    {
        /// <summary>
        /// ThreadStatic gives each thread its own copy, starting null until Set is called on that
        /// thread; a value set on one thread is not seen by threads it starts.
        /// </summary>
        [ThreadStatic]
        private static CmCallContext mInstance;

        internal static CmCallContext Get ()
        {
            return mInstance;
        }

        internal static void Set (CmCallContext context)
        {
            mInstance = context;
        }
    }

    public sealed class EncryptionSettings
    {
        public readonly EnumCompressionType EncryptionType;
        public readonly string Password;

        public EncryptionSettings (EnumCompressionType encryptionType, string password)
        {
            EncryptionType = encryptionType;
            Password = password;
        }
    }

    public class FileWithSize
    {
        public readonly string Name;
        public readonly UInt64 Size;

        public FileWithSize(string name, UInt64 size)
        {
            Name = name;
            Size = size;
        }
    }

    /// <summary>
    /// Maps cultures to the language codes this code accepts: en, es, ko, ja, zh-Hans and zh-Hant.
    /// </summary>
    public static class GetLanguage
    {
        /// <summary>
        /// Tries the UI culture first, then the formatting culture; if neither maps to an accepted
        /// code, returns an empty string.
        /// </summary>
        public static string FromCurrentCulture()
        {
            string language = FromCultureInfo(System.Threading.Thread.CurrentThread.CurrentUICulture);
            if (IsValidLanguage(language))
                return language;

            language = FromCultureInfo(System.Threading.Thread.CurrentThread.CurrentCulture);
            if (IsValidLanguage(language))
                return language;

            return string.Empty;
        }

        /// <summary>
        /// Only Chinese is refined: a display name containing "Traditional" yields "zh-Hant", any
        /// other Chinese culture "zh-Hans"; other cultures return their two-letter code unchanged.
        /// </summary>
        public static string FromCultureInfo(System.Globalization.CultureInfo cultureInfo)
        {
            string language = cultureInfo.TwoLetterISOLanguageName;
            if (language != "zh")
                return language;

            if (cultureInfo.DisplayName.Contains("Traditional"))
                return language + "-Hant";

            return language + "-Hans";
        }

        /// <summary>
        /// Comparisons are exact and case-sensitive, so "JA" or "zh" alone are not matched; a null
        /// language throws.
        /// </summary>
        public static bool IsEastAsian(string language)
        {
            return language.Equals("ko")
                || language.Equals("ja")
                || IsChinese(language);
        }

        public static bool IsChinese(string language)
        {
            return language.Equals("zh-Hans")
                || language.Equals("zh-Hant");
        }

        public static bool IsValidLanguage(string language)
        {
            return language.Equals("en")
                || language.Equals("es")
                || IsEastAsian(language);
        }
    }

    /// <summary>
    /// Reads help text files where each entry starts with a header line "== key ==" and runs until
    /// the next header.
    /// </summary>
    public class HelpKeyLoader
    {
        /// <summary>
        /// Never fails for a missing key; it returns a readable "Key [...] not found" text instead.
        /// </summary>
        public static string LoadKey(string file, string key)
        {
            string result;
            if (!TryLoadKey(file, key, out result))
                return string.Format("Key [{0}] not found in {1}", key, file);

            return result;
        }

        /// <summary>
        /// A missing file makes the FileStream constructor throw rather than returning false.
        /// </summary>
        public static bool TryLoadKey(string file, string key, out string content)
        {
            content = string.Empty;

            string tagForKey = KEY_START + key + KEY_END;

            System.IO.FileStream fileStream = new System.IO.FileStream(
                file, System.IO.FileMode.Open, System.IO.FileAccess.Read);
            try
            {
                System.Text.StringBuilder result = null;

                using (System.IO.StreamReader reader = new System.IO.StreamReader(fileStream))
                {
                    string line;
                    while ((line = reader.ReadLine()) != null)
                    {
                        // A header for the requested key starts (or restarts) collection, so a
                        // repeated header discards what was gathered before it.
                        if (line.TrimStart().StartsWith(tagForKey))
                        {
                            result = new System.Text.StringBuilder();
                            continue;
                        }

                        // Lines before the requested header are skipped.
                        if (result == null)
                        {
                            continue;
                        }

                        // Stops at any other header line, leaving the section's text in result.
                        if (IsDifferentKey(key, line))
                            break;

                        // Trailing whitespace and every '^' character are dropped from each kept
                        // line.
                        result.AppendLine(line.TrimEnd().Replace("^", string.Empty));
                    }
                }

                // False only when the header was never found; an empty section still returns true
                // with empty content.
                if (result == null)
                    return false;

                content = result.ToString();
                return true;
            }
            finally
            {
                fileStream.Close();
            }
        }

        public static string LoadTitleFromKey(string file, string key)
        {
            return LoadTagValueFromKey(file, key, TITLE_START, TITLE_END);
        }

        public static string LoadReferenceFromKey(string file, string key)
        {
            return LoadTagValueFromKey(file, key, REFERENCE_START, REFERENCE_END);
        }

        /// <summary>
        /// Searches only inside the key's section; returns null when the key or the start tag is
        /// missing.
        /// </summary>
        public static string LoadTagValueFromKey(string file, string key, string startTag, string endTag)
        {
            string tagForKey = KEY_START + key + KEY_END;

            bool blockStarted = false;
            System.Text.StringBuilder block = null;

            using (System.IO.FileStream fileStream = new System.IO.FileStream(
                file, System.IO.FileMode.Open, System.IO.FileAccess.Read))
            {
                using (System.IO.StreamReader reader = new System.IO.StreamReader(fileStream))
                {
                    string line;
                    while ((line = reader.ReadLine()) != null)
                    {
                        // Start of key, initialize a block list
                        if (line.TrimStart().StartsWith(tagForKey))
                        {
                            blockStarted = true;
                            continue;
                        }

                        if (!blockStarted)
                        {
                            continue;
                        }

                        // A new header ends the section, even if the end tag was not seen.
                        if (IsDifferentKey(key, line))
                            break;

                        // if tag found, start a block list
                        if (line.Contains(startTag))
                            block = new System.Text.StringBuilder();

                        // We want data only when block has been initialized
                        if (block == null)
                        {
                            continue;
                        }

                        // Lines are collected from the last start-tag line seen through the line
                        // containing the end tag.
                        block.AppendLine(line);

                        // When found we are done
                        if (line.Contains(endTag))
                        {
                            break;
                        }
                    }
                }
            }

            if (block == null)
                return null;
            return ExtractValue(block.ToString(), startTag, endTag);
        }

        /// <summary>
        /// Example: lines "[title]Merge" and "changes[/title]" give "Merge changes".
        /// </summary>
        private static string ExtractValue(string inputline, string startTag, string endTag)
        {
            string line = inputline.Trim();
            // The start tag is always present here, because the block only begins at a line
            // containing it.
            int startTagIndex = line.IndexOf(startTag) + startTag.Length;

            int endTagIndex = line.IndexOf(endTag);
            // With no end tag the value runs to the end of the collected text.
            if (endTagIndex == -1)
                endTagIndex = line.Length;

            line = line.Substring(startTagIndex, endTagIndex - startTagIndex);

            // Lines of the value are joined with single spaces and empty lines are dropped.
            return string.Join(" ",
                line.Split(new string[] { System.Environment.NewLine },
                StringSplitOptions.RemoveEmptyEntries));
        }

        /// <summary>
        /// Any line starting with "== " counts as a header unless the trimmed line equals the bare
        /// key.
        /// </summary>
        private static bool IsDifferentKey(string key, string line)
        {
            string lineContent = line.Trim();
            return lineContent.StartsWith(KEY_START) && (lineContent != key);
        }

        const string KEY_START = "== ";
        const string KEY_END = " ==";
        const string TITLE_START = "[title]";
        const string TITLE_END = "[/title]";
        const string REFERENCE_START = "[reference]";
        const string REFERENCE_END = "[/reference]";
    }

    /// <summary>
    /// Property bag with no behaviour; all properties start at their type defaults.
    /// </summary>
    public class HumanReadableMessage
    {
        public string Author { get; set; }
        public string Server { get; set; }
        public string Repository { get; set; }
        public long Changeset { get; set; }
        public string Comment { get; set; }
        public string Branch { get; set; }
        public EnumTriggerType Action { get; set; }
        public bool IsAfterAction { get; set; }
        public string ItemName { get; set; }
        public string ReviewTarget { get; set; }
        public string PlasticLink { get; set; }
        public string DashboardLink { get; set; }
        public string DesktopHttpLink { get; set; }
        public long DestinationChangeset { get; set; }
        public bool IsAttribute { get; set; }
        public string Label { get; set; }

        public HumanReadableMessage()
        {
        }
    }

    /// <summary>
    /// Characters rejected in various names; ForObjectsNames adds '/', ForRepSpecs leaves out '@'
    /// and ':', and ForSecuredPaths adds '&amp;' but leaves out the newline characters.
    /// </summary>
    public static class InvalidChars
    {
        public static readonly char[] ForLabelNames = new char[] { '@', '#', ':', '"', '?', '\'', '\n', '\r' };
        public static readonly char[] ForObjectsNames = new char[] { '@', '#', '/', ':', '"', '?', '\'', '\n', '\r' };
        public static readonly char[] ForRepositoryNames = new char[] { '@', '#', ':', '"', '?', '\'', '\n', '\r' };
        public static readonly char[] ForRepSpecs = new char[] { '#', '"', '?', '\'', '\n', '\r' };
        public static readonly char[] ForSecuredPaths = new char[] { '@', '#', ':', '"', '?', '\'', '&' };
    }

    public static class Localization
    {
        /// <summary>
        /// Does nothing when given the same language as the previous call; mLanguage is shared by
        /// all threads, while the culture change affects only the calling thread.
        /// </summary>
        public static void Init(string language)
        {
            if (mLanguage == language)
                return;

            mLanguage = language;

            // Null or empty is recorded but leaves the current UI culture unchanged.
            if (!string.IsNullOrEmpty(language))
            {
                System.Threading.Thread.CurrentThread.CurrentUICulture = System.Globalization.CultureInfo.CreateSpecificCulture(language);
            }
        }

        /// <summary>
        /// Turns the "CLIENT_VERSION_DOESNT_MATCH@x@y" server message into the localized text; any
        /// other message, including null, is returned as given.
        /// </summary>
        public static string GetCorrectExceptionMessage(string exMessage)
        {
            string clientVersionMessage;
            if (TryGetClientVersionMessage(exMessage, out clientVersionMessage))
                return clientVersionMessage;

            return exMessage;
        }

        /// <summary>
        /// Returns the localized display names, sorted, which GetCultureId maps back to codes.
        /// </summary>
        public static List<string> GetAvailableCultures()
        {
            List<string> result = new List<string>(GetLongAvailableLanguages().Keys);
            result.Sort();
            return result;
        }

        /// <summary>
        /// Example: the localized name for English gives "en"; an unknown name gives an empty
        /// string.
        /// </summary>
        public static string GetCultureId(string language)
        {
            string result;
            if (GetLongAvailableLanguages().TryGetValue(language, out result))
                return result;
            return string.Empty;
        }

        static bool TryGetClientVersionMessage(
            string exMessage,
            out string clientVersionMessage)
        {
            clientVersionMessage = null;

            try
            {
                const int VERSION_PIECES = 2;
                string[] splittedMessage = exMessage.Split('@');

                if (!exMessage.StartsWith("CLIENT_VERSION_DOESNT_MATCH"))
                    return false;

                if (splittedMessage.Length != VERSION_PIECES + 1 ||
                    !splittedMessage[0].Equals("CLIENT_VERSION_DOESNT_MATCH"))
                    return false;

                clientVersionMessage = CommonTypesLocalization.GetString(
                    CommonTypesLocalization.Name.ClientVersionDoesntMatch,
                    splittedMessage[1], splittedMessage[2]);

                return true;
            }
            catch
            {
                // Any failure while parsing or localizing, such as a null message, falls back to
                // the raw message.
                return false;
            }
        }

        /// <summary>
        /// Built once and cached, so the display names keep the culture in effect at first use; two
        /// threads arriving together may each build an equal table, and the last one stored wins.
        /// </summary>
        static Dictionary<string, string> GetLongAvailableLanguages()
        {
            if (mLongAvailableLanguages != null)
                return mLongAvailableLanguages;

            Dictionary<string, string> result = new Dictionary<string, string>();
            result.Add(CommonTypesLocalization.GetString(
                CommonTypesLocalization.Name.English), "en");
            result.Add(CommonTypesLocalization.GetString(
                CommonTypesLocalization.Name.Spanish), "es");
            mLongAvailableLanguages = result;
            return result;
        }

        /// <summary>
        /// volatile so other threads see the latest reference without locking.
        /// </summary>
        static volatile string mLanguage;
        static volatile Dictionary<string, string> mLongAvailableLanguages;
    }

    [Serializable]
    public class LockRule
    {
        public readonly string Rules;
        public readonly List<string> ExcludedBranches;

        public LockRule (string rules, List<string> excludedBranches)
        {
            Rules = rules;
            ExcludedBranches = excludedBranches;
        }
    }

    public static class MergeOptionsChecker
    {
        public static bool IsInterval(MergeOptions options)
        {
            return IsOptionSet(options, MergeOptions.Interval);
        }

        public static bool IsManual(MergeOptions options)
        {
            return IsOptionSet(options, MergeOptions.Manual);
        }

        public static bool IsSubstractive(MergeOptions options)
        {
            return IsOptionSet(options, MergeOptions.Subtractive);
        }

        public static bool IsCherrypick(MergeOptions options)
        {
            return IsOptionSet(options, MergeOptions.Cherrypick);
        }

        public static bool IsForced(MergeOptions options)
        {
            return IsOptionSet(options, MergeOptions.Forced);
        }

        /// <summary>
        /// True only when every bit of optionToCheck is set: Manual|Forced with Forced is true,
        /// with Manual|Interval it is false.
        /// </summary>
        public static bool IsOptionSet(MergeOptions options, MergeOptions optionToCheck)
        {
            return ((options & optionToCheck) == optionToCheck);
        }
    }

    /// <summary>
    /// Base of the info classes; equality here covers only the owner.
    /// </summary>
    [Serializable]
    public class ObjectInfo
    {
        // The id of an object not yet stored (the default id of RepObjectInfo).
        public const long NewItemId = -1;

        public SEID Owner;

        /// <summary>
        /// When this Owner is null, any ObjectInfo is equal to this object; otherwise the owners
        /// must be equal.
        /// </summary>
        public override bool Equals(object obj)
        {
            if (!(obj is ObjectInfo))
                return false;

            if (Owner == null)
                return true;

            return Owner.Equals(((ObjectInfo)obj).Owner);
        }

        /// <summary>
        /// Uses the object reference hash.
        /// </summary>
        public override int GetHashCode()
        {
            return base.GetHashCode();
        }
    }

    [Serializable]
    public class RepositoryServerInfo : ObjectInfo
    {
        public string ServerName;

        /// <summary>
        /// Servers must match according to ServerLocator before owners are compared.
        /// </summary>
        public override bool Equals(object obj)
        {
            if (!(obj is RepositoryServerInfo))
            {
                return false;
            }

            RepositoryServerInfo repInfo = (RepositoryServerInfo)obj;

            if (!ServerLocator.Get().AreSameServer(ServerName, repInfo.ServerName))
            {
                return false;
            }

            return base.Equals(obj);
        }

        public override int GetHashCode()
        {
            return base.GetHashCode();
        }
    }

    [Serializable]
    public class RepositoryInfo : ObjectInfo
    {
        /// <summary>
        /// Starts as RepId.Invalid until set.
        /// </summary>
        public RepId Id = RepId.Invalid;

        public string Name;
        public Guid GUID;
        public RepositoryType Type;

        /// <summary>
        /// Null or empty means the default server from ServerLocator.
        /// </summary>
        private string mServer;

        /// <summary>
        /// Stores the server exactly as received, without the local-server check the public
        /// constructor performs.
        /// </summary>
        public static RepositoryInfo CreateRepositoryInfoFromNetwork(
            RepId repId,
            string name,
            string server,
            Guid guid,
            RepositoryType type,
            SEID owner)
        {
            RepositoryInfo result = new RepositoryInfo();
            result.Id = repId;
            result.Name = name;
            result.GUID = guid;
            result.Type = type;
            result.mServer = server;
            result.Owner = owner;
            return result;
        }

        public RepositoryInfo(RepId repId, string name, string server, Guid guid, RepositoryType type)
            : this(repId, name, server, guid, type, null)
        {
        }

        public RepositoryInfo(RepId repId, string name, string server, Guid guid, RepositoryType type, SEID owner)
        {
            Id = repId;
            Name = name;
            GUID = guid;
            Type = type;
            // The local server is not stored, so Server resolves it through ServerLocator on each
            // read.
            if (!ServerLocator.Get().IsSameServer(server)) mServer = server;
            Owner = owner;
        }

        /// <summary>
        /// Returns the stored server or, when none is stored, the current default server from
        /// ServerLocator.
        /// </summary>
        public string Server
        {
            get
            {
                if (mServer != null && mServer != string.Empty)
                {
                    return mServer;
                }

                return ServerLocator.Get().GetDefaultServer();
            }
        }

        /// <summary>
        /// Pins a server only if none is stored; with a null argument it pins the default server
        /// resolved now.
        /// </summary>
        public void SetExplicitResolvedServer(string serverName)
        {
            if (string.IsNullOrEmpty(mServer))
            {
                if (serverName == null)
                {
                    mServer = this.Server;
                }
                else
                    mServer = serverName;
            }
        }

        public string GetInternalServerName()
        {
            return mServer;
        }

        /// <summary>
        /// Identity is the GUID alone; Id, name and server are ignored.
        /// </summary>
        public override bool Equals(object obj)
        {
            if (this == obj)
                return true;

            RepositoryInfo bench = obj as RepositoryInfo;
            if (bench == null)
                return false;

            return bench.GUID == GUID;
        }

        public override int GetHashCode()
        {
            return this.GUID.GetHashCode();
        }

        public override string ToString()
        {
            return this.Name + " (" + this.Server + ")";
        }

        private RepositoryInfo()
        {
        }

        /// <summary>
        /// Copies Id, Name, Owner and GUID and pins the server resolved at clone time, so the clone
        /// keeps it even if the default server changes.
        /// </summary>
        public RepositoryInfo CreateExplicitClone()
        {
            RepositoryInfo newRepInfo = new RepositoryInfo();
            newRepInfo.Id = Id;
            newRepInfo.Name = Name;
            newRepInfo.mServer = this.Server;
            newRepInfo.Owner = Owner;
            newRepInfo.GUID = GUID;
            return newRepInfo;
        }

        public RepositorySpec GetRepSpec()
        {
            return RepositorySpec.BuildFromNameAndResolvedServer(this.Name, this.Server);
        }

        public static string GetRepoCleanNameIfDeleted(RepositoryInfo repInfo)
        {
            return GetRepoCleanNameIfDeleted(repInfo.Name);
        }

        public static bool IsDeleted(RepositoryInfo repInfo)
        {
            return IsDeleted(repInfo.Name);
        }

        public static string GetDeletedRepoCleanName(RepositoryInfo repInfo)
        {
            return GetDeletedRepoCleanName(repInfo.Name);
        }

        /// <summary>
        /// Strips the 11-character "__DELETED__" prefix: "__DELETED__docs" gives "docs"; names
        /// shorter than the prefix throw.
        /// </summary>
        public static string GetDeletedRepoCleanName(string repoName)
        {
            return repoName.Substring("__DELETED__".Length);
        }

        public static string GetRepoCleanNameIfDeleted(string repoName)
        {
            return IsDeleted(repoName) ?
                GetDeletedRepoCleanName(repoName) :
                repoName;
        }

        /// <summary>
        /// Deleted repositories are recognised only by this name prefix.
        /// </summary>
        public static bool IsDeleted(string repoName)
        {
            return repoName.StartsWith("__DELETED__");
        }
    }

    [Serializable]
    public class ObjectInRepInfo : ObjectInfo
    {
        public RepId RepId;
        /// <summary>
        /// -1 matches ObjectInfo.NewItemId, meaning not stored yet.
        /// </summary>
        public long Id = -1;

        public ObjectInRepInfo()
        {
        }

        public ObjectInRepInfo(long id)
        {
            Id = id;
        }

        /// <summary>
        /// Equal only with the same Id and RepId, then the owner rule of ObjectInfo applies.
        /// </summary>
        public override bool Equals(object obj)
        {
            if (!(obj is ObjectInRepInfo))
                return false;

            ObjectInRepInfo objInfo = obj as ObjectInRepInfo;

            if (Id != objInfo.Id)
                return false;

            if (!this.RepId.Equals(objInfo.RepId))
                return false;

            return base.Equals(obj);
        }

        /// <summary>
        /// Owner is left out of the hash, so objects that are equal still hash alike; the
        /// multiplication wraps on overflow in the default unchecked context.
        /// </summary>
        public override int GetHashCode()
        {
            return (Id * 397).GetHashCode()
                ^ this.RepId.GetHashCode();
        }
    }

    [Serializable]
    public class RepObjectInfo : ObjectInRepInfo
    {
        public RepObjectInfo() { }

        public RepObjectInfo(long id)
            : base(id)
        {
        }

        /// <summary>
        /// Zero ticks means no timestamp and gives DateTime.MinValue; other values are read as UTC
        /// and converted to local time.
        /// </summary>
        public DateTime LocalTimeStamp
        {
            get
            {
                if (mUtcTicks == 0)
                    return DateTime.MinValue;

                return new DateTime((long)mUtcTicks).ToLocalTime();
            }
        }

        public DateTime UtcTimeStamp
        {
            get { return new DateTime((long)mUtcTicks, DateTimeKind.Utc); }
            // Stores the raw ticks without converting the Kind, so a local-time value is kept as
            // if it were UTC.
            set { mUtcTicks = (ulong)value.Ticks; }
        }

        public ulong UtcTicks
        {
            get { return mUtcTicks; }
        }

        public string Comment;
        public Guid GUID;

        /// <summary>
        /// Ticks of the UTC timestamp; zero when never set.
        /// </summary>
        ulong mUtcTicks;
    }

    [Serializable]
    public class ChangesetInfo : RepObjectInfo
    {
        // A branch without changesets yet, and a changeset that could not be found.
        public const long UNASSIGNED_CHANGESET = -1;
        /// <summary>
        /// Same value as UNASSIGNED_CHANGESET, so -1 alone cannot tell the two cases apart.
        /// </summary>
        public const long INVALID_CHANGESET_ID = -1;

        public ChangesetInfo() { }

        public long ChangesetId;
        public long BranchId;
        public long RootRevId;
        public long ParentId;
        public bool bIsComplete;
    }

    /// <summary>
    /// Node of a changeset tree; the identifying properties read from the wrapped ChangesetInfo.
    /// </summary>
    [Serializable]
    public class ChangesetTreeNode
    {
        public ChangesetTreeNode(ChangesetInfo csetInfo)
        {
            mChangesetInfo = csetInfo;
        }

        public long Id { get { return mChangesetInfo.Id; } }
        public Guid GUID { get { return mChangesetInfo.GUID; } }
        public long ChangesetId { get { return mChangesetInfo.ChangesetId; } }
        public long ParentId { get { return mChangesetInfo.ParentId; } }

        ChangesetInfo mChangesetInfo;
        /// <summary>
        /// Children and Parent are not set here and stay null until callers link the nodes.
        /// </summary>
        public System.Collections.IList Children;
        public ChangesetTreeNode Parent;
    }

    [Serializable]
    public class ChangesetExtendedInfo : ChangesetInfo
    {
        public string BranchName;
    }

    [Serializable]
    public class ItemInfo : RepObjectInfo
    {
        public ItemInfo() { }
        public string Name;
        public EnumItemType Type;

        public ItemInfo(RepId repId, long Id, string name, EnumItemType type, string comment)
        {
            this.RepId = repId;
            this.Id = Id;
            this.Name = name;
            this.Type = type;
            this.Comment = comment;
        }
    }

    /// <summary>
    /// Name and BranchName are the same field, as are BranchId and Id, and ParentBranchId and
    /// ParentBranch.
    /// </summary>
    [Serializable]
    public class BranchInfo : RepObjectInfo, IBranchNameResolverData
    {
        public BranchInfo() { }

        public BranchInfo(string BranchName)
        {
            Name = BranchName;
        }

        public string Name;

        public string BranchName
        {
            get { return Name; }
            set { Name = value; }
        }

        public long ParentBranch = -1;

        public long ParentBranchId
        {
            get { return ParentBranch; }
        }

        public long BranchId
        {
            get { return Id; }
        }

        public bool IsSmart = false;
        /// <summary>
        /// -1 until a value is assigned.
        /// </summary>
        public long Changeset = -1;
        public long FIdAcl = -1;
    }

    /// <summary>
    /// Converts revision types to and from their enum member names.
    /// </summary>
    public class SEnumRevisionType
    {
        /// <summary>
        /// Matching is exact and case-sensitive against the names from ToString.
        /// </summary>
        public static EnumRevisionType Get(string type)
        {
            if (type == senDirectory) return EnumRevisionType.enDirectory;
            if (type == senTextFile) return EnumRevisionType.enTextFile;
            if (type == senBinaryFile) return EnumRevisionType.enBinaryFile;
            if (type == senSymLink) return EnumRevisionType.enSymLink;

            // For an unknown string the assertion fires and, if it returns, enDirectory is the
            // fallback.
            CmAssert.AssertTrue(false);
            return EnumRevisionType.enDirectory;
        }

        public static string GetString(EnumRevisionType type)
        {
            switch (type)
            {
                case EnumRevisionType.enDirectory:
                    return senDirectory;
                case EnumRevisionType.enBinaryFile:
                    return senBinaryFile;
                case EnumRevisionType.enTextFile:
                    return senTextFile;
                case EnumRevisionType.enSymLink:
                    return senSymLink;
                default:
                    // Unknown enum values assert and then fall back to an empty string.
                    CmAssert.AssertTrue(false);
                    return "";
            }
        }

        /// <summary>
        /// Cached enum names used by both conversion directions.
        /// </summary>
        private static readonly string senDirectory = EnumRevisionType.enDirectory.ToString();
        private static readonly string senTextFile = EnumRevisionType.enTextFile.ToString();
        private static readonly string senBinaryFile = EnumRevisionType.enBinaryFile.ToString();
        private static readonly string senSymLink = EnumRevisionType.enSymLink.ToString();
    }

    [Serializable]
    public class RevisionInfo : RepObjectInfo
    {
        public EnumRevisionType Type;
        public long Size;
        public HashInfo Hash;
        public long Changeset;

        public long ItemId = -1;
        public long ParentId = -1;
        public long BranchId = -1;

        /// <summary>
        /// A negative Id or a changeset of -1 counts as checked out.
        /// </summary>
        public virtual bool CheckedOut
        {
            get { return (Id < 0 || Changeset == -1); }
        }

        /// <summary>
        /// Example: Changeset 42 gives "42", a checked-out revision gives "CO".
        /// </summary>
        public string ChangesetToString()
        {
            return CheckedOut ? Constants.REVNO_CO : Changeset.ToString();
        }
    }

    public static class  RevisionInfoCloner
    {
        /// <summary>
        /// Returns null for null input; the result is always a plain RevisionInfo, whatever the
        /// input's type.
        /// </summary>
        public static RevisionInfo CloneRevision(RevisionInfo revInfo)
        {
            if (revInfo == null)
                return null;

            RevisionInfo result = new RevisionInfo();
            result.BranchId = revInfo.BranchId;
            result.Changeset = revInfo.Changeset;
            result.Comment = revInfo.Comment;
            result.GUID = revInfo.GUID;
            result.Hash = revInfo.Hash;
            result.Id = revInfo.Id;
            result.ItemId = revInfo.ItemId;
            result.Owner = revInfo.Owner;
            result.ParentId = revInfo.ParentId;
            result.RepId = revInfo.RepId;
            result.Size = revInfo.Size;
            result.Type = revInfo.Type;
            // Setting through UtcTimeStamp copies the same raw ticks the source holds.
            result.UtcTimeStamp = revInfo.UtcTimeStamp;
            return result;
        }
    }

    [Serializable]
    public class MarkerInfo : RepObjectInfo
    {
        public string Name;
        public long Changeset;
        public long FIdAcl = -1;
    }

    [Serializable]
    public class MarkerExtendedInfo : MarkerInfo
    {
        public long BranchId;
        public string BranchName;
    }

    [Serializable]
    public class AttributeInfo : RepObjectInfo
    {
        public string Name;

        public override string ToString()
        {
            return Name;
        }

        public long FIdAcl = -1;
    }

    [Serializable]
    public class AttributeRealizationInfo : RepObjectInfo
    {
        public long IdAttribute;
        public RepObjectInfo SourceObject;
        public string AttributeName;
        public string Value;
    }

    [Serializable]
    public class ChangelistInfo : RepObjectInfo
    {
        public string Name;
        public string Description;
    }

    [Serializable]
    public class LinkInfo : RepObjectInfo
    {
        public string Name;
        public long FIdAcl = -1;
    }

    [Serializable]
    public class LinkRealizationInfo : RepObjectInfo
    {
        public long IdLink;
        public string LinkName;

        public RepObjectInfo SourceObject;
        public RepObjectInfo DestinationObject;
    }

    [Serializable]
    public class MergeLinkRealizationInfo : LinkRealizationInfo
    {
        public RepObjectInfo BaseObject;
    }

    [Serializable]
    public class ChildItem
    {
        public string Name;
        public bool IsDirectory;
        /// <summary>
        /// -1 marks ids that were not supplied.
        /// </summary>
        public long DirectoryRevisionId = -1;
        public long FileRevisionId = -1;
        public long FileItemId = -1;
        public int ItemFSProtection = -1;

        public ChildItem() { }

        /// <summary>
        /// FileItemId stays -1 and IsDirectory false with this constructor.
        /// </summary>
        public ChildItem(string name, long dirRevId, long revId, int itemFSProtection)
        {
            Name = name;
            DirectoryRevisionId = dirRevId;
            FileRevisionId = revId;
            ItemFSProtection = itemFSProtection;
        }

        /// <summary>
        /// Sets every field of the shorter constructor, then adds the item id.
        /// </summary>
        public ChildItem(string name, long dirRevId, long revId, long itemId, int itemFSProtection)
            : this(name, dirRevId, revId, itemFSProtection)
        {
            FileItemId = itemId;
        }
    }
}
