/*
 * Formats replication sources into text rows with server, repository and guid columns, which are
 * resolved locally after the base pass. Overrides point the shared id column at the source entry
 * and the repository-id column at the formatter's repository, and they always leave the owner
 * column empty.
 */
using System;
using System.Collections;

using Codice.CM.Common;
using Codice.CM.Common.Replication;
using Codice.Client.Common;

namespace Codice.Client.BaseCommands
{
    public class ReplicationSourceFormatter : ObjectInRepFormatter
    {
        public ReplicationSourceFormatter(
            RepositoryInfo repInfo,
            IList result,
            string[] fields,
            string dateFormat)
            : base(repInfo, result, fields, dateFormat)
        {
        }

        public override string[][] Resolve()
        {
            base.Resolve();
            for (int i = 0; i < mFields.Length; i++)
            {
                switch (mFields[i])
                {
                    case "server":
                        ResolveAllFieldInstances(i, ServerResolver);
                        break;
                    case "repository":
                        ResolveAllFieldInstances(i, RepositoryResolver);
                        break;
                    case "guid":
                        ResolveAllFieldInstances(i, GuidResolver);
                        break;
                    default:
                        break;
                }
            }
            return mSolvedFields;
        }

        /// <summary>
        /// Any column that uses IdResolver reads the source entry's own Id.
        /// </summary>
        protected override string IdResolver(Object obj)
        {
            ReplicationSourceInfo info = (ReplicationSourceInfo)obj;
            return info.Id.ToString();
        }

        /// <summary>
        /// Every row gets the same value: the id of the repository the formatter was constructed
        /// with.
        /// </summary>
        protected override string RepIdResolver(Object obj)
        {
            return mRepInfo.Id.ToString();
        }

        /// <summary>
        /// Any owner column comes out empty for every row.
        /// </summary>
        protected override string OwnerResolver(Object obj)
        {
            return string.Empty;
        }

        private string ServerResolver(Object obj)
        {
            ReplicationSourceInfo info = (ReplicationSourceInfo)obj;
            return ResolveServer.ToDisplayString(info.Server);
        }

        private string RepositoryResolver(Object obj)
        {
            ReplicationSourceInfo info = (ReplicationSourceInfo)obj;
            return info.RepositoryName;
        }

        private string GuidResolver(Object obj)
        {
            ReplicationSourceInfo info = (ReplicationSourceInfo)obj;
            return info.GUID.ToString();
        }
    }
}
