// STAND-IN: the repository server's AttributeHandler (IServerAttributeHandler) for the stand-in repository server
// (stubs/RepositoryServer). Members that no job calls yet throw NotSupportedException naming
// the method; an area implements a member in its own partial file and drops it here.
using System;
using System.Collections;
using System.Collections.Generic;
using Codice.CM.Common;
using Codice.CM.Interfaces;

namespace Stubs.RepositoryServer
{
    partial class AttributeHandler : IServerAttributeHandler
    {
        public AttributeHandler(Store store)
        {
            mStore = store;
        }

        public AttributeInfo GetAttributeInfo(
            uint orgId,
            RepId repId,
            long attributeId,
            Guid trId,
            SEID user,
            string clientMachine)
        {
            throw new NotSupportedException("GetAttributeInfo");
        }

        public IList GetValuesForAttribute(
            uint orgId,
            RepId repId,
            string attributeName,
            Guid trId,
            SEID user,
            string clientMachine)
        {
            throw new NotSupportedException("GetValuesForAttribute");
        }

        readonly Store mStore;
    }
}
