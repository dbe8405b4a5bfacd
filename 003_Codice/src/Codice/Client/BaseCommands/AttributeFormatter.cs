/*
 * Formats attributes applied to objects (AttributeRealizationInfo entries) into text rows, one row
 * per entry and one column per requested field. Fields that describe the applied attribute itself,
 * such as name, value, id and owner, are read from the entry. Every src-prefixed field is read
 * from the entry's SourceObject instead, through a local loop that hands that object to the shared
 * resolvers. Owner names of the source objects are cached in one batch before srcowner is
 * resolved.
 */
using System;
using System.Collections;
using System.Collections.Generic;

using Codice.CM.Common;

namespace Codice.Client.BaseCommands
{
    public class AttributeFormatter : RepObjectFormatter
    {
        public AttributeFormatter(
            RepositoryInfo repInfo, IList result, string[] fields, string dateFormat)
            : base(repInfo, result, fields, dateFormat)
        {
        }

        public override string[][] Resolve()
        {
            for (int i = 0; i < mFields.Length; i++)
            {
                base.Resolve();
                switch (mFields[i])
                {
                    // Both "name" and "type" produce the attribute name, so those two columns hold
                    // the same text.
                    case "name":
                    case "type":
                        ResolveAllFieldInstances(i, NameResolver);
                        break;            
                    case "value":
                        ResolveAllFieldInstances(i, ValueResolver);
                        break;      
                    case "id":
                        ResolveAllFieldInstances(i, IdResolver);
                        break;      
                    case "srcid":
                        ResolveAllFieldInstancesForSourceObject(i, IdResolver);
                        break;      
                    case "srcdate":
                        ResolveAllFieldInstancesForSourceObject(i, DateResolver);                        
                        break;      
                    case "srccomment":
                        ResolveAllFieldInstancesForSourceObject(i, CommentResolver);
                        break;   
                    case "owner":
                        ResolveAllFieldInstances(i, OwnerResolver);
                        break;
                    // The cache is filled from the source objects rather than the entries, because
                    // OwnerResolver then runs against those same source objects.
                    case "srcowner":
                        CacheOwnerNames(GetSourceObjects());
                        ResolveAllFieldInstancesForSourceObject(i, OwnerResolver);
                        break;
                    case "srcrepid":
                        ResolveAllFieldInstancesForSourceObject(i, RepIdResolver);                        
                        break;
                    case "srcrepname":
                        ResolveAllFieldInstancesForSourceObject(i, RepNameResolver);
                        break;
                    case "srcrepserver":
                        ResolveAllFieldInstancesForSourceObject(i, RepServerResolver);
                        break;
                    default:
                        break;
                }
            }
            return mSolvedFields;
        }

        private string NameResolver(Object obj)
        {
            AttributeRealizationInfo attInfo = (AttributeRealizationInfo)obj;
            return attInfo.AttributeName;
        }

        private string ValueResolver(Object obj)
        {
            AttributeRealizationInfo attInfo = (AttributeRealizationInfo)obj;
            return attInfo.Value;
        }

        /// <summary>
        /// Writes resolver(entry.SourceObject) into column fieldIndex of each row. Row i
        /// corresponds to mObjects[i], so the rows follow the order of the result list.
        /// </summary>
        private void ResolveAllFieldInstancesForSourceObject(
            int fieldIndex, FieldResolver resolver)
        {
            for (int i = 0; i < mObjects.Length; i++)
            {
                Object obj = ((AttributeRealizationInfo)mObjects[i]).SourceObject;
                mSolvedFields[i][fieldIndex] = resolver(obj);
            }
        }

        /// <summary>
        /// Collects the SourceObject of every entry, in mObjects order. The list only feeds the
        /// owner name cache.
        /// </summary>
        private List<Object> GetSourceObjects()
        {
            List<Object> objs = new List<Object>();
            foreach (AttributeRealizationInfo info in mObjects)
                objs.Add(info.SourceObject);
            return objs;
        }
    }
}
