/*
 * Turns shelve query results into string rows. It fills the shared columns through the base
 * formatters, then the shelve id and parent by field name. Shelves are read as ChangesetInfo
 * objects, and the id is shown without its sign.
 */
using System.Collections;
using System;

using Codice.CM.Common;

namespace Codice.Client.BaseCommands
{
    public class ShelveFormatter : RepObjectFormatter
    {
        public ShelveFormatter(
            RepositoryInfo repInfo, IList result, string[] fields, string dateFormat)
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
                    case "shelveid":
                        ResolveAllFieldInstances(i, ShelveIdResolver);
                        break;
                    case "parent":
                        ResolveAllFieldInstances(i, ParentIdResolver);
                        break;
                }
            }

            return mSolvedFields;
        }

        internal static string ShelveIdResolver(object obj)
        {
            var shelve = (ChangesetInfo)obj;
            // Math.Abs drops the sign of the stored id, so -12 is shown as "12" and 12 also as
            // "12".
            return Math.Abs(shelve.ChangesetId).ToString();
        }

        string ParentIdResolver(object obj)
        {
            var shelve = (ChangesetInfo)obj;
            // The parent id is printed as stored, with no sign change, unlike the shelve id.
            return shelve.ParentId.ToString();
        }
    }
}
