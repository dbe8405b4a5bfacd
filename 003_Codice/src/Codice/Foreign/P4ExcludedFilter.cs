/*
 * Decides whether a depot-relative path falls under one of the excluded folders listed, one per
 * line, in a text file. The file is read on the first IsExcluded call. Blank lines are skipped,
 * and each entry is trimmed and given a trailing '/', so "bin" matches "bin/x" but not "binary". A
 * read error is logged and thrown as ForeignSCMException, and because the filter stays
 * uninitialized, the next call reads the file again.
 */
using System;
using System.Collections.Generic;
using System.IO;

using Codice.LogWrapper;

namespace Codice.Foreign
{
    internal class P4ExcludedFilter
    {
        internal P4ExcludedFilter(string excludedFoldersFile, StringComparison pathComparison)
        {
            mExcludedFoldersFile = excludedFoldersFile;
            mPathComparison = pathComparison;
        }

        /// <summary>
        /// With no file configured, nothing is excluded. Otherwise the path is excluded if it
        /// starts with any entry, compared using the case rule the caller passed in.
        /// </summary>
        internal bool IsExcluded(string relativeFilePath)
        {
            if (!mbIsInitialized)
                Initialize();

            foreach (string excludedPath in mExcludedStartWithPaths)
            {
                if (relativeFilePath.StartsWith(excludedPath, mPathComparison))
                    return true;
            }
            return false;
        }

        void Initialize()
        {
            mExcludedStartWithPaths = new List<string>();

            if (string.IsNullOrEmpty(mExcludedFoldersFile))
            {
                mbIsInitialized = true;
                return;
            }

            try
            {
                using (StreamReader reader = new StreamReader(mExcludedFoldersFile))
                {
                    string excluded = null;
                    while ((excluded = reader.ReadLine()) != null)
                    {
                        excluded = excluded.Trim();
                        if (excluded == string.Empty)
                            continue;

                        if (excluded[excluded.Length - 1] != P4_PATH_SEPARATOR)
                            excluded = excluded + P4_PATH_SEPARATOR;

                        mExcludedStartWithPaths.Add(excluded);
                    }
                }
            }
            catch (Exception ex)
            {
                string message = string.Format(
                    "The excluded folders file '{0}' cannot be readed. Reason: {1}",
                    mExcludedFoldersFile, ex.Message);

                mLog.ErrorFormat(message);
                throw new ForeignSCMException(message);
            }

            mbIsInitialized = true;
        }

        string mExcludedFoldersFile;
        StringComparison mPathComparison;

        bool mbIsInitialized = false;
        IList<string> mExcludedStartWithPaths;

        const char P4_PATH_SEPARATOR = '/';
        static readonly ILog mLog = LogManager.GetLogger("sync");
    }
}
