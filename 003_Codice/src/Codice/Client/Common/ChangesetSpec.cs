/*
 * Adds a numeric csNumber to RepObjectSpec, and GuidChangesetSpec extends it with a Guid field,
 * csGuid.
 */
using System;

using Codice.CM.Common;

namespace Codice.Client.Common
{
    public class ChangesetSpec : RepObjectSpec
    {
        public long csNumber;
    }

    public class GuidChangesetSpec : ChangesetSpec
    {
        public Guid csGuid;
    }
}
