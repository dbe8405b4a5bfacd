// STAND-IN: the attribute calls of the stand-in repository server (stubs/RepositoryServer) that
// sync makes, which keeps its state in attribute values: the values set on objects.
using System;
using System.Collections;
using System.Collections.Generic;

using Codice.CM.Common;

namespace Stubs.RepositoryServer
{
    partial class AttributeHandler
    {
        // Every value set on each of the objects.
        public IList GetAttributeRealizationForObjects(
            uint orgId, RepId repId, IList objIds, Guid trId, SEID user, string clientMachine)
        {
            lock (mStore)
            {
                RepositoryData rep = mStore.GetRepository(repId);
                List<AttributeRealizationInfo> result = new List<AttributeRealizationInfo>();
                foreach (long objId in objIds)
                    result.AddRange(rep.AttributeValues.FindAll(v => v.SourceObject.Id == objId));
                return result;
            }
        }

        // The attribute's value on each object, null where it has none.
        public IList<AttributeRealizationInfo> GetAttributeRealizationForObjects(
            uint orgId, RepId repId, string attribute, IList<long> objIds,
            Guid trId, SEID user, string clientMachine)
        {
            lock (mStore)
            {
                RepositoryData rep = mStore.GetRepository(repId);
                List<AttributeRealizationInfo> result = new List<AttributeRealizationInfo>();
                foreach (long objId in objIds)
                    result.Add(rep.AttributeValues.Find(
                        v => v.AttributeName == attribute && v.SourceObject.Id == objId));
                return result;
            }
        }
    }
}
