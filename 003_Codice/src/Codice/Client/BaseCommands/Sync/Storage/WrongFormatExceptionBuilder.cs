/*
 * Builds a plain Exception whose localized message is formatted with the file name and the line
 * that failed to parse.
 */
using System;

using Codice.Utils;

namespace Codice.Client.BaseCommands.Sync.Storage
{
    internal static class WrongFormatExceptionBuilder
    {
        internal static Exception BuildException(string file, string line)
        {
            return new Exception(string.Format(
                BaseCommandsLocalization.GetString(
                    BaseCommandsLocalization.Name.BisyncWrongFileFormat),
                file,
                line));
        }
    }
}
