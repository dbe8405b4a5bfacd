/*
 * Adds the comment, date and guid columns of repository objects on top of the shared columns from
 * ObjectInRepFormatter. The branch, changeset, marker, revision, shelve and link formatters call
 * this Resolve before filling their own columns. Every resolver here casts the object to
 * RepObjectInfo.
 */
using System.Collections;

using Codice.CM.Common;

namespace Codice.Client.BaseCommands
{
    public class RepObjectFormatter : ObjectInRepFormatter
    {
        public RepObjectFormatter(
            RepositoryInfo repInfo, IList result, string[] fields, string dateFormat)
            : base(repInfo, result, fields, dateFormat)
        {
        }

        public override string[][] Resolve()
        {
            // The id, repository and owner columns must be filled before this pass.
            base.Resolve();

            for (int i = 0; i < mFields.Length; i++)
            {
                switch (mFields[i])
                {
                    case "comment":
                        ResolveAllFieldInstances(i, CommentResolver);
                        break;
                    case "date":
                        ResolveAllFieldInstances(i, DateResolver);
                        break;
                    case "guid":
                        ResolveAllFieldInstances(i, GuidResolver);
                        break;
                }
            }

            return mSolvedFields;
        }

        protected string DateResolver(object obj)
        {
            // The format string is built in two steps: with mDateFormat "yyyy-MM-dd", the inner
            // Format gives "{0:yyyy-MM-dd}", which is then applied to the local timestamp.
            return string.Format(string.Format("{{0:{0}}}", mDateFormat), ((RepObjectInfo)obj).LocalTimeStamp);
        }

        protected string CommentResolver(object obj)
        {
            // The comment is returned as stored.
            return ((RepObjectInfo)obj).Comment;
        }

        protected string GuidResolver(object obj)
        {
            // The GUID is rendered with Guid's default ToString format.
            return ((RepObjectInfo)obj).GUID.ToString();
        }
    }
}
