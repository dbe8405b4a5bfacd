/*
 * Creates a RevisionFormatter for a repository, a revision in it, and an array of field names.
 */
using Codice.Client.BaseCommands;
using Codice.CM.Common;

namespace Codice.Client.Api
{
    public interface IRevisionFormatterFactory
    {
        RevisionFormatter GetRevisionFormatter(
            RepositoryInfo repInfo,
            RevisionInfo revInfo,
            string[] fields);
    }
}
