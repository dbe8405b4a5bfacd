/*
 * Declares a single call, UpdateCurrentUploadBlock, which takes and returns nothing.
 */
namespace Codice.Client.GameUI.Checkin
{
    public interface IPartialCheckinOperation
    {
        void UpdateCurrentUploadBlock();
    }
}
