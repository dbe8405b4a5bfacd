// STAND-IN: the attribute calls of the stand-in repository server (stubs/RepositoryServer):
// create, rename, delete and look up attributes; set (AddAttributesToObjects) and unset their
// values on objects.
using System;

using Codice.CM.Common;

namespace Stubs.RepositoryServer
{
    partial class AttributeHandler
    {
        public AttributeInfo CreateAttribute(
            uint orgId, RepId repId, AttributeInfo attrInfo, SEID author,
            Guid trId, SEID user, string clientMachine)
        {
            // The user is never checked against permissions here, unlike the real server, which
            // applies the repository's ACLs before creating an attribute.
            mStore.CheckWritable();
            lock (mStore)
            {
                RepositoryData rep = mStore.GetRepository(repId);
                CheckNameIsFree(rep, attrInfo.Name);
                AttributeInfo att = rep.NewObject(new AttributeInfo(), user);
                att.Name = attrInfo.Name;
                att.Comment = attrInfo.Comment;
                rep.Attributes.Add(att);
                return att;
            }
        }

        public void DeleteAttribute(
            uint orgId, RepId repId, long attributeId, Guid trId, SEID user, string clientMachine)
        {
            mStore.CheckWritable();
            lock (mStore)
            {
                RepositoryData rep = mStore.GetRepository(repId);
                rep.Attributes.Remove(GetAttribute(rep, attributeId));
                rep.AttributeValues.RemoveAll(v => v.IdAttribute == attributeId);
            }
        }

        public void RenameAttribute(
            uint orgId, RepId repId, long attributeId, string newName,
            Guid trId, SEID user, string clientMachine)
        {
            mStore.CheckWritable();
            lock (mStore)
            {
                RepositoryData rep = mStore.GetRepository(repId);
                AttributeInfo att = GetAttribute(rep, attributeId);
                CheckNameIsFree(rep, newName);
                att.Name = newName;
                foreach (AttributeRealizationInfo value in rep.AttributeValues)
                {
                    if (value.IdAttribute == attributeId)
                        value.AttributeName = newName;
                }
            }
        }

        /// <summary>
        /// As with creation, no permission check is made on the user before values are set, unlike
        /// the real server.
        /// </summary>
        public void AddAttributesToObjects(
            uint orgId, RepId repId, long attributeId, long[] objectIds, string[] attributeValues,
            SEID author, Guid trId, SEID user, string clientMachine)
        {
            mStore.CheckWritable();
            lock (mStore)
            {
                RepositoryData rep = mStore.GetRepository(repId);
                AttributeInfo att = GetAttribute(rep, attributeId);
                for (int i = 0; i < objectIds.Length; i++)
                {
                    RepObjectInfo obj = rep.FindObject(objectIds[i]);
                    if (obj == null)
                        throw new CmException("CANT_LOCATE_OBJECT_IN_REP", objectIds[i]);

                    AttributeRealizationInfo value = rep.AttributeValues.Find(
                        v => v.IdAttribute == attributeId && v.SourceObject.Id == obj.Id);
                    if (value == null)
                    {
                        value = rep.NewObject(new AttributeRealizationInfo(), user);
                        value.IdAttribute = attributeId;
                        value.AttributeName = att.Name;
                        value.SourceObject = obj;
                        rep.AttributeValues.Add(value);
                    }
                    value.Value = attributeValues[i];
                }
            }
        }

        public void DeleteAttributeFromObject(
            uint orgId, RepId repId, long objectId, long attributeId,
            Guid trId, SEID user, string clientMachine)
        {
            mStore.CheckWritable();
            lock (mStore)
            {
                RepositoryData rep = mStore.GetRepository(repId);
                if (rep.AttributeValues.RemoveAll(
                    v => v.IdAttribute == attributeId && v.SourceObject.Id == objectId) == 0)
                    throw new CmException("ATTR_NOT_FOUND");
            }
        }

        public AttributeInfo GetAttributeInfoByName(
            uint orgId, RepId repId, string attributeName, Guid trId, SEID user, string clientMachine)
        {
            lock (mStore)
                return mStore.GetRepository(repId).FindAttribute(attributeName);
        }

        static void CheckNameIsFree(RepositoryData rep, string name)
        {
            if (rep.FindAttribute(name) != null)
                throw new CmException("ATT_ALREADY_EXISTS", name);
        }

        static AttributeInfo GetAttribute(RepositoryData rep, long attributeId)
        {
            AttributeInfo att = rep.Attributes.Find(a => a.Id == attributeId);
            if (att == null)
                throw new CmException("ATT_NOT_FOUND", attributeId);
            return att;
        }
    }
}
