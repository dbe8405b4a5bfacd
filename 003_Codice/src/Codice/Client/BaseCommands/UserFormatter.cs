/*
 * Formats a list of SEIDs into rows with name, code and group columns. Unlike the repository
 * formatters, its Resolve makes no base call. For the name column it first caches every user name
 * from the default server in one call, then looks each SEID up individually.
 */
using System;
using System.Collections;
using System.Collections.Generic;

using Codice.CM.Common;
using Codice.Client.Common;

namespace Codice.Client.BaseCommands
{
    public class UserFormatter : ObjectFormatter
    {
        public UserFormatter(IList result, string[] fields)
            : base(result, fields)
        {
        }

        public override string[][] Resolve()
        {
            for (int i = 0; i < mFields.Length; i++)
            {
                switch (mFields[i])
                {
                    case "name":
                        CacheUserNames();
                        ResolveAllFieldInstances(i, NameResolver);
                        break;
                    case "code":
                        ResolveAllFieldInstances(i, CodeResolver);
                        break;
                    case "group":
                        ResolveAllFieldInstances(i, GroupResolver);
                        break;
                    default:
                        break;
                }
            }
            return mSolvedFields;
        }

        private void CacheUserNames()
        {
            List<SEID> userSeids = new List<SEID>();

            // Every element of the result list must be a SEID, or the foreach cast throws.
            foreach (SEID seid in mObjects)
                userSeids.Add(seid);

            UserInfo.Get().CacheNamesFromSeidsOnServer(
                ClientConfig.Get().GetDefaultServer(),
                userSeids);
        }

        /// <summary>
        /// Unlike the review assignee lookup, a failing lookup here is not caught and propagates to
        /// the caller.
        /// </summary>
        private string NameResolver(Object seid)
        {
            return UserInfo.Get().GetNameFromSeidOnDefaultServer((SEID)seid);
        }

        private string CodeResolver(Object seid)
        {
            return ((SEID)seid).Data;
        }

        private string GroupResolver(Object seid)
        {
            // Group SEIDs are marked "T" and user SEIDs "F".
            return ((SEID)seid).IsGroup ? "T" : "F";
        }
    }
}
