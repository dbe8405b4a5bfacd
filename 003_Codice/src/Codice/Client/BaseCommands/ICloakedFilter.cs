/*
 * Contract answering, per full path, IsCloaked and whether rules are defined.
 */
namespace Codice.Client.BaseCommands
{
    public interface ICloakedFilter
    {
        bool IsCloaked(string fullPath);

        bool AreRulesDefinedForPath(string fullPath);
    }
}
