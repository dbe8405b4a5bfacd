/*
 * Provides the client operations for attributes: create, delete, rename, edit comment, and set or
 * unset an attribute value on a repository object. Each overload that takes a string spec parses
 * it with SpecGenerator. It then resolves the target repository and numeric ids through a
 * SpecResolver built on the given repository, and throws a CmException when parsing or lookup
 * fails. Finally it hands off to the id-based overload, which checks its input and calls the
 * server of the resolved repository through CmConnection. Set and Unset share the lookup in
 * GetAttributeData, which also requires the attribute and the object to live in the same
 * repository.
 */
using Codice.Client.Common;
using Codice.CM.Common;

namespace Codice.Client.BaseCommands
{
    public static class Attribute
    {
        /// <summary>
        /// Checks the name's length and form before sending anything. The server's CreateAttribute
        /// call returns the resulting AttributeInfo.
        /// </summary>
        public static AttributeInfo Create(RepositoryInfo repInfo, string attributeName, string comment)
        {
            ArgumentsCheck.CheckFieldSize(attributeName, LocalizedField.GetAttNameField(),
                ArgumentsCheck.DB_SIZE_NAME_FIELD);
            ArgumentsCheck.CheckObjectName(attributeName, LocalizedField.GetAttNameField());

            var attInfo = new AttributeInfo();
            attInfo.RepId = repInfo.Id;
            attInfo.Name = attributeName;
            attInfo.Comment = comment;
            // repInfo supplies both the repository id stored in the new info and the server that
            // receives the call.
            return CmConnection.Get().GetAttributeHandler(repInfo.Server).CreateAttribute(repInfo.Id, attInfo);
        }

        /// <summary>
        /// The deletion runs against the repository resolved from the spec's repository part.
        /// repInfo only gives the resolver its context, so the two can differ.
        /// </summary>
        public static void Delete(RepositoryInfo repInfo, string attributeSpec, IUnityOrgResolver unityOrgResolver)
        {
            SpecGenerator specGen = new SpecGenerator();
            AttributeSpec attSpec = specGen.GenAttributeSpec(false, attributeSpec, unityOrgResolver);
            if (attSpec == null)
            {
                throw new CmException("INCORRECT_ATT_CLIENT_SPEC", attributeSpec);
            }

            SpecResolver resolver = new SpecResolver(repInfo);

            RepositoryInfo repInfoCS = resolver.GetRepInfo(attSpec.repSpec);
            if (repInfoCS == null)
            {
                throw new CmException("NO_REP_FOR_CLIENT_SPEC", attributeSpec,
                    "att:status@rep:default@localhost:8084");
            }

            long attId = resolver.GetObjectIdFromSpec(attSpec);
            // The resolver reports a missing object as -1, which becomes ATT_NOT_FOUND here.
            if (attId == -1)
            {
                throw new CmException("ATT_NOT_FOUND", attributeSpec);
            }

            Delete(repInfoCS, attId);
        }

        public static void Delete(RepositoryInfo repInfo, long attId)
        {
            CmConnection.Get().GetAttributeHandler(repInfo.Server).DeleteAttribute(repInfo.Id, attId);
        }

        /// <summary>
        /// Resolves the attribute id first and the repository second. The id-based overload then
        /// checks the new name before calling the server.
        /// </summary>
        public static void Rename(RepositoryInfo repInfo, string attributeSpec, string newName,
            IUnityOrgResolver unityOrgResolver)
        {
            SpecGenerator specGen = new SpecGenerator();
            AttributeSpec attSpec = specGen.GenAttributeSpec(false, attributeSpec, unityOrgResolver);
            if (attSpec == null)
            {
                throw new CmException("INCORRECT_ATT_CLIENT_SPEC", attributeSpec);
            }

            SpecResolver resolver = new SpecResolver(repInfo);

            long attId = resolver.GetObjectIdFromSpec(attSpec);
            if (attId == -1)
            {
                throw new CmException("ATT_NOT_FOUND", attributeSpec);
            }

            Rename(resolver.GetRepInfo(attSpec.repSpec), attId, newName);
        }

        public static void Rename(RepositoryInfo repInfo, long attId, string newName)
        {
            // The new name gets the same length and name checks as in Create.
            ArgumentsCheck.CheckFieldSize(newName, LocalizedField.GetAttNameField(),
                ArgumentsCheck.DB_SIZE_NAME_FIELD);
            ArgumentsCheck.CheckObjectName(newName, LocalizedField.GetAttNameField());
            CmConnection.Get().GetAttributeHandler(repInfo.Server).RenameAttribute(repInfo.Id, attId, newName);
        }

        /// <summary>
        /// Fetches the whole AttributeInfo rather than only its id, because UpdateObject sends the
        /// full object back through the item handler. Only the comment is replaced; every other
        /// field stays as it was read from the server.
        /// </summary>
        public static void EditComment(RepositoryInfo repInfo, string attributeSpec, string newComment,
            IUnityOrgResolver unityOrgResolver)
        {
            SpecGenerator specGen = new SpecGenerator();
            AttributeSpec attSpec = specGen.GenAttributeSpec(false, attributeSpec, unityOrgResolver);
            if (attSpec == null)
            {
                throw new CmException("INCORRECT_ATT_CLIENT_SPEC", attributeSpec);
            }

            SpecResolver resolver = new SpecResolver(repInfo);

            AttributeInfo attInfo = resolver.GetObjectInfoFromSpec(attSpec) as AttributeInfo;
            if (attInfo == null)
            {
                throw new CmException("ATT_NOT_FOUND", attributeSpec);
            }

            attInfo.Comment = newComment;
            RepositoryInfo attRepInfo = resolver.GetRepInfo(attSpec.repSpec);
            CmConnection.Get().GetItemHandler(attRepInfo.Server).UpdateObject(attRepInfo.Id, attInfo);
        }

        public static void Unset(RepositoryInfo repInfo, string attributeSpec,
            string objectSpec, IUnityOrgResolver unityOrgResolver)
        {
            AttributeData data = GetAttributeData(repInfo, attributeSpec, objectSpec, unityOrgResolver);
            Unset(data.RepInfo, data.AttId, data.ObjId);
        }

        public static void Unset(RepositoryInfo repInfo, long attId, long objId)
        {
            // The handler takes the object id before the attribute id, which is the reverse of
            // this method's parameters.
            CmConnection.Get().GetAttributeHandler(repInfo.Server).DeleteAttributeFromObject(
                repInfo.Id, objId, attId);
        }

        public static void Set(RepositoryInfo repInfo, string attributeSpec,
            string objectSpec, string attributeValue, IUnityOrgResolver unityOrgResolver)
        {
            AttributeData data = GetAttributeData(repInfo, attributeSpec, objectSpec, unityOrgResolver);
            Set(data.RepInfo, data.AttId, data.ObjId, attributeValue);
        }

        public static void Set(RepositoryInfo repInfo, long attId, long objId, string attributeValue)
        {
            // The value may be at most 5000 long. One object and one value are wrapped in
            // single-element arrays for the batch call AddAttributesToObjects.
            ArgumentsCheck.CheckFieldSize(attributeValue,
                BaseCommandsLocalization.GetString(BaseCommandsLocalization.Name.AttValueField), 5000);
            CmConnection.Get().GetAttributeHandler(repInfo.Server).AddAttributesToObjects(
                repInfo.Id, attId, new long[] { objId }, new string[] { attributeValue } );
        }

        /// <summary>
        /// Errors surface in a fixed order: a bad object spec, then a bad attribute spec, an
        /// unknown repository, repositories that differ, a missing attribute, and finally a missing
        /// object.
        /// </summary>
        static AttributeData GetAttributeData(RepositoryInfo repInfo,
            string attributeSpec, string objectSpec, IUnityOrgResolver unityOrgResolver)
        {
            AttributeData result;
            result = new AttributeData();

            SpecGenerator specGen = new SpecGenerator();
            RepObjectSpec objSpec = specGen.GetRepObjectSpec(objectSpec, unityOrgResolver);
            if (objSpec == null)
            {
                specGen.ExceptIncorrectSpec(objectSpec);
            }

            AttributeSpec attSpec = specGen.GenAttributeSpec(false, attributeSpec, unityOrgResolver);
            if (attSpec == null)
            {
                throw new CmException("INCORRECT_ATT_CLIENT_SPEC", attributeSpec);
            }

            SpecResolver resolver = new SpecResolver(repInfo);

            result.RepInfo = resolver.GetRepInfo(attSpec.repSpec);
            if (result.RepInfo == null)
            {
                throw new CmException("NO_REP_FOR_CLIENT_SPEC", attributeSpec,
                    "att:status@rep:default@localhost:8084");
            }

            RepositoryInfo objRepInfo = resolver.GetRepInfo(objSpec.repSpec);
            // Both specs must resolve to equal RepositoryInfo values, because the later server
            // call takes a single repository id for both the attribute and the object.
            if (!result.RepInfo.Equals(objRepInfo))
            {
                throw new CmClientException("MUST_BE_ON_SAME_REP", attSpec, objSpec);
            }

            result.AttId = resolver.GetObjectIdFromSpec(attSpec);
            if (result.AttId == -1)
            {
                throw new CmException("ATT_NOT_FOUND", attributeSpec);
            }

            result.ObjId = resolver.GetObjectIdFromSpec(objSpec);
            if (result.ObjId == -1)
            {
                throw new CmException("CANT_LOCATE_OBJECT_IN_REP", objectSpec);
            }
            return result;
        }

        /// <summary>
        /// Carries the resolved repository and both ids from GetAttributeData to Set and Unset.
        /// </summary>
        struct AttributeData
        {
            internal RepositoryInfo RepInfo;
            internal long AttId;
            internal long ObjId;
        }
    }
}
