using System;

namespace Codice.Client.BaseCommands.FastImport
{
    /// <summary>
    /// Reads the byte count of a "data N" line.
    /// </summary>
    class DataSizeReader
    {
        internal long Read(string line)
        {
            if (!line.StartsWith(DATA_PREFIX))
                throw new Exception(string.Format("A data command was expected: [{0}]", line));

            return long.Parse(line.Substring(DATA_PREFIX.Length).Trim());
        }

        const string DATA_PREFIX = "data ";
    }
}
