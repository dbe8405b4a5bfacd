/*
 * Fills string rows for link query results. The base formatters handle the shared columns, and
 * "name" is then read from each LinkInfo.
 */
using System.Collections;

using Codice.CM.Common;

namespace Codice.Client.BaseCommands
{

    /// <summary>
    /// Resolves the requested fields of LinkInfo objects.
    /// </summary>
    public class LinkEntityFormatter : RepObjectFormatter
    {
        public LinkEntityFormatter(
            RepositoryInfo repInfo,
            IList result,
            string[] fields,
            string dateFormat)
            : base(repInfo, result, fields, dateFormat)
        {
        }

        public override string[][] Resolve()
        {
            // The base columns are filled first. Only "name" is added here, and every object is
            // cast to LinkInfo for it.
            base.Resolve();

            for (int i = 0; i < mFields.Length; i++)
            {
                switch (mFields[i])
                {
                    case "name":
                        ResolveAllFieldInstances(i, NameResolver);
                        break;
                }
            }

            return mSolvedFields;
        }

        string NameResolver(object obj)
        {
            LinkInfo link = (LinkInfo)obj;
            return link.Name;
        }
    }
}
