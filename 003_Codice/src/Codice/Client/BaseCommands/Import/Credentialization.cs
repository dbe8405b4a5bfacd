/*
 * Sets the import author on CmCallContext from a commit's author or committer name, resolved to a
 * SEID. Single quotes are stripped and any domain prefix up to the last backslash is dropped. The
 * name is then looked up on the default server, and a name that is not found gets a new SEID built
 * from the bare name. An empty author falls back to the committer, an empty committer falls back
 * to the current user, and a failed lookup leaves the author unset.
 */
using System;

using Codice.CM.Common;
using Codice.Client.Common;
using Codice.LogWrapper;

namespace Codice.Client.BaseCommands.Import
{
    internal class Credentialization
    {
        internal Credentialization()
        {
        }

        /// <summary>
        /// A null SEID, returned after a failed lookup, leaves whatever author the call context
        /// already has unchanged.
        /// </summary>
        internal void SetAuthor(string author, string committer)
        {
            SEID seid = GetAuthor(author, committer);

            if (seid == null)
                return;

            CmCallContext.Current.SetAuthor(seid.Data);
        }

        internal void CleanAuthor()
        {
            CmCallContext.Current.CleanAuthor();
        }

        SEID GetAuthor(string author, string committer)
        {
            string user = CleanInvalidCharacters(author);

            try
            { 
                if (user == string.Empty)
                {
                    user = CleanInvalidCharacters(committer);

                    if (committer == string.Empty)
                    {
                        return UserInfo.Get().GetCurrentSEID();
                    }
                }

                user = RemoveWindowsDomainIfNeeded(user);

                SEID seid = UserInfo.Get().GetSeidFromNameOnDefaultServer(user, false);
                if (seid != null)
                   return seid;

                seid = new SEID(user, false);
                return seid;
            }
            catch (Exception ex)
            {
                mLog.WarnFormat("Error getting user {0}. {1}", user, ex.Message);
                return null;
            }
        }

        /// <summary>
        /// Removes every single quote from the name.
        /// </summary>
        string CleanInvalidCharacters(string user)
        {
            return user.Replace("'", string.Empty);
        }

        string RemoveWindowsDomainIfNeeded(string user)
        {
            int position = user.LastIndexOf('\\');
            if (position == -1)
                return user;

            return user.Substring(position + 1);
        }

        static readonly ILog mLog = LogManager.GetLogger("import");
    }
}
