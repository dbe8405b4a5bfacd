/*
 * Turns attribute definitions into rows of text. After the base resolution pass, each column
 * requested as "name" is filled from the Name of every entry in the result list, which is cast to
 * AttributeInfo.
 */
using System;
using System.Collections;

using Codice.CM.Common;

namespace Codice.Client.BaseCommands
{
    public class AttributeEntityFormatter : RepObjectFormatter
    {
        public AttributeEntityFormatter(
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
                    case "name":
                        ResolveAllFieldInstances(i, NameResolver);
                        break;
                    default:
                        break;
                }
            }
            return mSolvedFields;
        }

        /// <summary>
        /// Used as a FieldResolver. The cast throws InvalidCastException if the list holds anything
        /// other than AttributeInfo.
        /// </summary>
        private string NameResolver(Object obj)
        {
            AttributeInfo attInfo = (AttributeInfo)obj;
            return attInfo.Name;
        }
    }
}
