/*
 * Formats replication log entries into text rows with server, repository, package and date
 * columns, on top of what the base pass resolves. It overrides the base hooks for id, repository
 * id and owner so the shared columns read from ReplicationLogEntryInfo. It also declares its own
 * DateResolver, which the date case uses to format LocalTimeStamp with the configured date format.
 */
using System;
using System.Collections;

using Codice.CM.Common;
using Codice.CM.Common.Replication;
using Codice.Client.Common;

namespace Codice.Client.BaseCommands
{
    public class ReplicationLogFormatter : ObjectInRepFormatter
    {
        public ReplicationLogFormatter(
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
                    case "package":
                        ResolveAllFieldInstances(i, PackageResolver);
                        break;
                    case "date":
                        ResolveAllFieldInstances(i, DateResolver);
                        break;
                    default:
                        break;
                }
            }
            return mSolvedFields;
        }

        /// <summary>
        /// Overrides the base id lookup, so any column that uses IdResolver reads the log entry's
        /// own Id.
        /// </summary>
        protected override string IdResolver(Object obj)
        {
            ReplicationLogEntryInfo info = (ReplicationLogEntryInfo)obj;
            return info.Id.ToString();
        }

        /// <summary>
        /// Every row reports the id of the repository the formatter was built for, whatever the
        /// entry.
        /// </summary>
        protected override string RepIdResolver(Object obj)
        {
            return mRepInfo.Id.ToString();
        }

        /// <summary>
        /// Owner lookups read the owner SEID recorded on the log entry.
        /// </summary>
        protected override SEID GetOwner(Object obj)
        {
            ReplicationLogEntryInfo info = (ReplicationLogEntryInfo)obj;
            return info.Owner;
        }

        private string ServerResolver(Object obj)
        {
            ReplicationLogEntryInfo info = (ReplicationLogEntryInfo)obj;
            return ResolveServer.ToDisplayString(info.Source.Server);
        }

        private string RepositoryResolver(Object obj)
        {
            ReplicationLogEntryInfo info = (ReplicationLogEntryInfo)obj;
            return info.Source.RepositoryName;
        }

        private string PackageResolver(Object obj)
        {
            ReplicationLogEntryInfo info = (ReplicationLogEntryInfo)obj;
            return info.bPackage ? "T" : "F";
        }

        /// <summary>
        /// Builds a composite format at run time. With mDateFormat "yyyy-MM-dd", the inner call
        /// yields "{0:yyyy-MM-dd}", because doubled braces escape literal braces, and the outer
        /// call then formats LocalTimeStamp with the current culture.
        /// </summary>
        private string DateResolver(Object obj)
        {
            ReplicationLogEntryInfo info = (ReplicationLogEntryInfo)obj;
            return string.Format(string.Format("{{0:{0}}}", mDateFormat), info.LocalTimeStamp);
        }
    }
}
