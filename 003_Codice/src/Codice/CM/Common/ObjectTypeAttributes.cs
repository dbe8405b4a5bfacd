/*
 * Keeps a case-insensitive map from attribute name to its EnumQueryAttributeType, which
 * AddAttribute fills and which is read back either by looking up a type or as a sorted list of
 * names.
 */
using System.Collections.Generic;

namespace Codice.CM.Common
{
    public class ObjectTypeAttributes
    {
        public void AddAttribute(string name, EnumQueryAttributeType type)
        {
            // Dictionary.Add throws ArgumentException when the name is already present, including
            // a name that differs only in case.
            mAttributes.Add(name, type);
        }

        public EnumQueryAttributeType GetAttributeType(string name)
        {
            if (mAttributes.ContainsKey(name))
                return mAttributes[name];

            // An unknown name raises a CmException keyed "FIND_ATTR_NOT_EXIST" instead of
            // returning a default type.
            throw new CmException(
                "FIND_ATTR_NOT_EXIST",
                name);
        }

        public List<string> GetAttributeList()
        {
            List<string> lstAttrs = new List<string>(mAttributes.Keys);
            lstAttrs.Sort();
            return lstAttrs;
        }

        Dictionary<string, EnumQueryAttributeType> mAttributes =
            new Dictionary<string, EnumQueryAttributeType>(
                System.StringComparer.InvariantCultureIgnoreCase);
    }
}
