/*
 * Plain data for one change list: its name, description, persistence flag and type.
 */
namespace Codice.Client.Commands
{
    public class ChangeListInfo
    {
        public string Name;
        public string Description;
        public bool IsPersistent;
        public ChangeListType Type;
    }
}
