using System.Collections;
using System.Collections.Generic;

using Codice.CM.Common;

namespace Codice.CM.Interfaces
{
    /// <summary>
    /// Description of IAttributeHandler.
    /// </summary>
    public interface IAttributeHandler
    {
        /// <summary>
        /// Creates a repository attribute.
        /// </summary>
        /// <param name="repId">Repository identification.</param>
        /// <param name="attrInfo">Attribute to create.</param>
        /// <returns><see cref="AttributeInfo"/></returns>
        AttributeInfo CreateAttribute(RepId repId, AttributeInfo attrInfo);

        /// <summary>
        /// Deletes a repository attribute.
        /// </summary>
        /// <param name="repId">Repository identification.</param>
        /// <param name="attributeId">Identification of the attribute to be deleted.</param>
        void DeleteAttribute(RepId repId, long attributeId);

        /// <summary>
        /// Renames an existing attribute.
        /// </summary>
        /// <param name="repId">Attribute's repository.</param>param>
        /// <param name="attributeId">Attribute identification.</param>param>
        /// <param name="newName">New name.</param>
        void RenameAttribute(RepId repId, long attributeId, string newName);

        /// <summary>
        /// Adds an attribute to an object.
        /// </summary>
        /// <param name="repId">Attribute's repository.</param>
        /// <param name="attributeId">attribute identification.</param>
        /// <param name="objectIds">objects identifications</param>
        /// <param name="attributeValues">values associated to the attributes.</param>
        void AddAttributesToObjects(
            RepId repId,
            long attributeId,
            long[] objectIds,
            string[] attributeValues);

        /// <summary>
        /// Removes an attribute from an object.
        /// </summary>
        /// <param name="repId">Attribute's repository.</param>
        /// <param name="objectId">Identification of the object which is going to have the attribute unapplied.</param>
        /// <param name="attributeId">Attribute to unapply.</param>
        void DeleteAttributeFromObject(RepId repId, long objectId, long attributeId);

        /// <summary>
        /// Gets the information associated with an attribute.
        /// </summary>
        /// <param name="repId">Repository identification.</param>
        /// <param name="attributeId">Identification of the attribute.</param>
        /// <returns><see cref="AttributeInfo"/></returns>
        AttributeInfo GetAttributeInfo(RepId repId,long attributeId);

        /// <summary>
        /// Gets the attribute info with the specified name
        /// </summary>
        /// <param name="repId">Repository Id where the attribute will be looked for in</param>
        /// <param name="attributeName">Attribute name to look for</param>
        /// <returns>Attribute Info or null when it is not found</returns>
        AttributeInfo GetAttributeInfoByName(RepId repId, string attributeName);

        /// <summary>
        /// Gets the associations between attribtues and objects.
        /// </summary>
        /// <param name="repId">Attribute's repository.</param>
        /// <param name="objIds">objects identifications.</param>
        /// <returns>List of <see cref="AttributeRealizationInfo"/></returns>
        IList GetAttributeRealizationForObjects(RepId repId, IList objIds);

        /// <summary>
        /// Gets the associations between attribtues and objects.
        /// </summary>
        /// <param name="repId">Attribute's repository.</param>
        /// <param name="attribute">Attribute name.</param>
        /// <param name="objIds">objects identifications.</param>
        IList<AttributeRealizationInfo> GetAttributeRealizationForObjects(
            RepId repId,
            string attribute,
            IList<long> objIds);

        /// <summary>
        /// Gets the list of possible values assigned by objects to an attribute.
        /// </summary>
        /// <param name="repId">Attribute's repository.</param>
        /// <param name="attributeName">Attribute's name.</param>
        /// <returns>List os strings with the attribute values.</returns>
        IList GetValuesForAttribute(RepId repId,string attributeName);
    }
}
