/*
 * Declares server-side attribute operations. It covers creating, deleting and renaming attributes,
 * attaching values to objects and removing them, looking attributes up by id or name, and reading
 * attribute realizations and values. Every method starts with a uint orgId and a RepId, and every
 * method ends with the same Guid trId, SEID user and string clientMachine parameters.
 */
using System.Collections;
using System.Collections.Generic;

using Codice.CM.Common;
using System;

namespace Codice.CM.Interfaces
{
    public interface IServerAttributeHandler
    {
        /// <summary>
        /// Takes two SEID values, an author and a user.
        /// </summary>
        AttributeInfo CreateAttribute(
            uint orgId, RepId repId,
            AttributeInfo attrInfo,
            SEID author,
            Guid trId,
            SEID user,
            string clientMachine);

        void DeleteAttribute(
            uint orgId, RepId repId,
            long attributeId,
            Guid trId,
            SEID user,
            string clientMachine);

        void RenameAttribute(
            uint orgId,
            RepId repId,
            long attributeId,
            string newName,
            Guid trId,
            SEID user,
            string clientMachine);

        /// <summary>
        /// Takes an array of object ids and an array of value strings for a single attribute id.
        /// </summary>
        void AddAttributesToObjects(
            uint orgId,
            RepId repId,
            long attributeId,
            long[] objectIds,
            string[] attributeValues,
            SEID author,
            Guid trId,
            SEID user,
            string clientMachine);

        void DeleteAttributeFromObject(
            uint orgId,
            RepId repId,
            long objectId,
            long attributeId,
            Guid trId,
            SEID user,
            string clientMachine);

        AttributeInfo GetAttributeInfo(
            uint orgId,
            RepId repId,
            long attributeId,
            Guid trId,
            SEID user,
            string clientMachine);

        AttributeInfo GetAttributeInfoByName(
            uint orgId,
            RepId repId,
            string attributeName,
            Guid trId,
            SEID user,
            string clientMachine);

        /// <summary>
        /// The non-generic overload takes an IList of object ids. The generic overload below also
        /// takes an attribute name and returns IList&lt;AttributeRealizationInfo&gt;.
        /// </summary>
        IList GetAttributeRealizationForObjects(
            uint orgId,
            RepId repId,
            IList objIds,
            Guid trId,
            SEID user,
            string clientMachine);

        IList<AttributeRealizationInfo> GetAttributeRealizationForObjects(
            uint orgId,
            RepId repId,
            string attribute,
            IList<long> objIds,
            Guid trId,
            SEID user,
            string clientMachine);

        /// <summary>
        /// Returns a non-generic IList for the named attribute.
        /// </summary>
        IList GetValuesForAttribute(
            uint orgId,
            RepId repId,
            string attributeName,
            Guid trId,
            SEID user,
            string clientMachine);
    }
}
