/*
 * Contract with one method answering, per full path, IsHiddenChanged.
 */
namespace Codice.Client.BaseCommands
{
    public interface IHiddenChangesFilter
    {
        bool IsHiddenChanged(string fullPath);
    }
}
