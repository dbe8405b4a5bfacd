using System;

namespace Codice.Client.Cm
{
    /// <summary>
    /// The groups that help lists commands in; a selection of groups combines the flags.
    /// </summary>
    [Flags]
    public enum CommandType
    {
        None = 0,
        Essential = 1,
        Additional = 2,
        Administrative = 4,
        Security = 8,
        Automation = 16,
        All = Essential | Additional | Administrative | Security | Automation
    }
}
