/*
 * Turns a JSON resolutions file into a list of per-path file conflict resolutions, stopping at the
 * first problem with a CmClientException whose key names that problem. FromFile reads the file as
 * UTF-8 and passes the text to FromJson. FromJson gets the resolutions array, converts each entry
 * in order and rejects any path already seen. Each entry needs a non-empty string path and exactly
 * one of keep or resultFile. Keep accepts only the two fixed words, and resultFile accepts only a
 * fully qualified path.
 */
using System.IO;
using System.Text;

using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

using Codice.Client.Commands;
using Codice.Client.Common;

namespace Codice.Client.BaseCommands.Merge.MergeTo.FileConflictsResolution
{
    /// <summary>
    /// Parses a file conflict resolutions file into one
    /// <see cref="MergeToFileConflictResolution"/> per file conflict resolved with it.
    /// </summary>
    /// <remarks>
    /// The expected format is a JSON document whose root object has a <code>resolutions</code> array with one entry
    /// per file conflict resolved that way:
    /// {
    ///   "resolutions": [
    ///     { "path": "...", "keep": "source" },
    ///     { "path": "...", "keep": "destination" },
    ///     { "path": "...", "resultFile": "..." }
    ///   ]
    /// }
    /// </remarks>
    public static class ParseMergeToFileConflictResolutions
    {
        const string RESOLUTIONS = "resolutions";
        const string PATH = "path";
        const string KEEP = "keep";
        const string RESULT_FILE = "resultFile";
        /// <summary>
        /// Keep values are compared exactly, so "Source" or "dest" is rejected.
        /// </summary>
        const string KEEP_SOURCE = "source";
        const string KEEP_DESTINATION = "destination";

        public static System.Collections.Generic.List<MergeToFileConflictResolution>
            FromFile(string fileConflictResolutionsFile)
        {
            return FromJson(ReadFileConflictResolutionsFile(fileConflictResolutionsFile));
        }

        public static System.Collections.Generic.List<MergeToFileConflictResolution> FromJson(string json)
        {
            JArray resolutionEntries = ReadFileConflictResolutionEntries(json);

            System.Collections.Generic.List<MergeToFileConflictResolution> fileConflictResolutions =
                new System.Collections.Generic.List<MergeToFileConflictResolution>();
            // Ordinal set: "a.cs" and "A.cs" are different paths, while a second "a.cs" is a
            // duplicate.
            System.Collections.Generic.HashSet<string> paths =
                new System.Collections.Generic.HashSet<string>(System.StringComparer.Ordinal);

            for (int i = 0; i < resolutionEntries.Count; i++)
            {
                MergeToFileConflictResolution fileConflictResolution =
                    ReadFileConflictResolution(resolutionEntries[i], i + 1);

                if (!paths.Add(fileConflictResolution.Path))
                {
                    throw new CmClientException(
                        "MERGE_TO_FILE_CONFLICT_RESOLUTION_DUPLICATED_PATH", fileConflictResolution.Path);
                }

                fileConflictResolutions.Add(fileConflictResolution);
            }

            return fileConflictResolutions;
        }

        static string ReadFileConflictResolutionsFile(string fileConflictResolutionsFile)
        {
            try
            {
                // A read failure of any type becomes one client error carrying the file name and
                // the original message.
                return File.ReadAllText(fileConflictResolutionsFile, Encoding.UTF8);
            }
            catch (System.Exception e)
            {
                throw new CmClientException(
                    "MERGE_TO_FILE_CONFLICT_RESOLUTIONS_FILE_NOT_READABLE",
                    fileConflictResolutionsFile,
                    e.Message);
            }
        }

        static JArray ReadFileConflictResolutionEntries(string json)
        {
            JToken document;

            try
            {
                // Only JSON syntax errors are mapped to the invalid-JSON error.
                document = JToken.Parse(json);
            }
            catch (JsonException e)
            {
                throw new CmClientException(
                    "MERGE_TO_FILE_CONFLICT_RESOLUTIONS_INVALID_JSON", e.Message);
            }

            JObject? documentRoot = document as JObject;
            // A root that is not an object, or a resolutions value that is missing, null or not an
            // array, ends in the missing-list error; an empty array is accepted and gives an empty
            // list.
            JArray? resolutionEntries = documentRoot == null ? null : documentRoot[RESOLUTIONS] as JArray;

            if (resolutionEntries == null)
                throw new CmClientException("MERGE_TO_FILE_CONFLICT_RESOLUTIONS_MISSING_LIST");

            return resolutionEntries;
        }

        static MergeToFileConflictResolution ReadFileConflictResolution(JToken entry, int entryNumber)
        {
            // A non-object entry leaves entryObject null, so GetValue returns null and the entry
            // fails as having no path.
            JObject? entryObject = entry as JObject;

            JToken? pathValue = GetValue(entryObject, PATH);

            // Numbers, empty strings and other non-string paths are rejected, as in {"path": 3} or
            // {"path": ""}.
            if (pathValue == null ||
                pathValue.Type != JTokenType.String ||
                string.IsNullOrEmpty((string)pathValue))
            {
                throw new CmClientException(
                    "MERGE_TO_FILE_CONFLICT_RESOLUTION_WITHOUT_PATH", entryNumber);
            }

            string path = (string)pathValue;

            JToken? keepValue = GetValue(entryObject, KEEP);
            JToken? resultFileValue = GetValue(entryObject, RESULT_FILE);

            // Equal nullness means both or neither were given: both gives false == false and
            // neither gives true == true, and either way it throws.
            if ((keepValue == null) == (resultFileValue == null))
            {
                throw new CmClientException(
                    "MERGE_TO_FILE_CONFLICT_RESOLUTION_NEEDS_KEEP_OR_RESULT_FILE", path);
            }

            if (keepValue != null)
                return MergeToFileConflictResolution.KeepContributor(path, ParseContributorToKeep(path, keepValue));

            // Reached only with resultFile set, because the check above rejects entries that have
            // neither value.
            return MergeToFileConflictResolution.UseResultFile(path, ParseResultFile(path, resultFileValue));
        }

        static MergeContributorType ParseContributorToKeep(string conflictPath, JToken keep)
        {
            if (keep.Type == JTokenType.String)
            {
                string keepAsString = (string)keep;

                if (keepAsString == KEEP_SOURCE)
                    return MergeContributorType.KeepSource;

                if (keepAsString == KEEP_DESTINATION)
                    return MergeContributorType.KeepDestination;
            }

            // ToString(Formatting.None) reports the raw JSON, so a value of 1 shows as 1 and
            // "Source" keeps its quotes.
            throw new CmClientException(
                "MERGE_TO_FILE_CONFLICT_RESOLUTION_UNKNOWN_KEEP", conflictPath, keep.ToString(Formatting.None));
        }

        static string ParseResultFile(string conflictPath, JToken resultFile)
        {
            // IsPathFullyQualified needs a path that does not depend on a current drive or
            // directory: C:\merged\a.cs on Windows or /tmp/a.cs elsewhere passes, while
            // merged/a.cs fails.
            if (resultFile.Type == JTokenType.String && Path.IsPathFullyQualified((string)resultFile))
                return (string)resultFile;

            throw new CmClientException(
                "MERGE_TO_FILE_CONFLICT_RESOLUTION_RESULT_FILE_NOT_ABSOLUTE",
                conflictPath,
                resultFile.ToString(Formatting.None));
        }

        static JToken? GetValue(JObject? entry, string name)
        {
            if (entry == null)
                return null;

            JToken? value = entry[name];

            // An explicit JSON null counts as absent, so {"keep": null, "resultFile": "..."} is
            // read as a result-file entry.
            if (value == null || value.Type == JTokenType.Null)
                return null;

            return value;
        }
    }
}
