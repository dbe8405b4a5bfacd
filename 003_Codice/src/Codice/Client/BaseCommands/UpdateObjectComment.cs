/*
 * Sets a repository object's comment, storing a null comment as empty, then saves the object
 * through the item handler of the repository's server. The passed object is changed before the
 * server call.
 */
using Codice.CM.Common;
using Codice.CM.Interfaces;
using Codice.Client.Common;

namespace Codice.Client.BaseCommands
{
    public static class UpdateObjectComment
    {
        public static void Update(RepositoryInfo repInfo, RepObjectInfo repObject, string newComment)
        {
            IItemHandler itemHandler = CmConnection.Get().GetItemHandler(repInfo.Server);

            repObject.Comment = newComment ?? string.Empty;

            itemHandler.UpdateObject(repInfo.Id, repObject);
        }
    }
}
