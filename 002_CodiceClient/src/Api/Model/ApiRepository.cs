/*
 * Repository model for the API, copied from a RepositoryInfo with its owner wrapped as an
 * ApiOwner.
 */
using System;
using System.ComponentModel.DataAnnotations;

using Codice.CM.Common;

namespace Codice.Client.Api.Model
{
    public class ApiRepository
    {
        public ApiRepository()
        {
            RepId = null;
            Name = null;
            Guid = null;
            Owner = null;
            Server = null;
        }

        public ApiRepository(
            Codice.CM.Common.RepositoryInfo repInfo)
        {
            // A null repInfo leaves every property null, as the parameterless constructor does.
            if (repInfo == null)
                return;

            // RepId and Guid are nullable, so an instance built from null keeps them null rather
            // than holding default values.
            RepId = repInfo.Id;
            Name = repInfo.Name;
            Guid = repInfo.GUID;
            Owner = new ApiOwner(repInfo.Owner);
            Server = repInfo.Server;
        }

        [Required]
        public string Name { get; set; }

        public RepId? RepId { get; set; }

        public Guid? Guid { get; set; }

        public ApiOwner Owner { get; set; }

        public string Server { get; set; }
    }
}
