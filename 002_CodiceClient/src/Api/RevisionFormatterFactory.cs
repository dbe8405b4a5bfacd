/*
 * Creates a RevisionFormatter for one revision by wrapping it in a one-element list, passing null
 * for the formatter's other two arguments.
 */
using System.Collections;

using Codice.Client.BaseCommands;
using Codice.CM.Common;

namespace Codice.Client.Api
{
    internal class RevisionFormatterFactory : IRevisionFormatterFactory
    {
        public RevisionFormatter GetRevisionFormatter(
            RepositoryInfo repInfo,
            RevisionInfo revInfo,
            string[] fields)
        {
            ArrayList revinfos = new ArrayList();
            revinfos.Add(revInfo);
            return new RevisionFormatter(
                repInfo, null, revinfos, fields, null);
        }
    }
}
