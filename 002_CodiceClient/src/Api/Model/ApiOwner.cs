/*
 * Owner model that resolves a security id to a display name and marks groups.
 */
using System.ComponentModel.DataAnnotations;

using Codice.CM.Common;

using Codice.Client.Common;

namespace Codice.Client.Api.Model
{
    public class ApiOwner
    {
        public ApiOwner()
        {
            IsGroup = false;
            Name = null;
        }

        public ApiOwner(Codice.CM.Common.SEID owner)
        {
            IsGroup = owner != null && owner.IsGroup;
            // If the name lookup throws, the raw owner data is used, or an empty string when owner
            // is null. IsGroup is false for a null owner.
            try
            {
                Name = UserInfo.Get().GetNameFromSeidOnDefaultServer(owner);
            }
            catch
            {
                Name = (owner != null) ? owner.Data : string.Empty;
            }
        }

        public string Name { get; set; }

        public bool IsGroup { get; set; }
    }
}
