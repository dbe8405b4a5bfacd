/*
 * Config section kinds visible only inside the assembly; Unknown is 0, the default value of the
 * enum.
 */
namespace Codice.Client.BaseCommands.Sync.Settings.Git.Parsers
{
    enum ConfigSections
    {
        Unknown = 0,
        EmailMapping = 1,
        Submodules = 2
    }
}
