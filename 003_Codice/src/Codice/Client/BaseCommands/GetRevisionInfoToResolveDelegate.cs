using Codice.CM.Common;

namespace Codice.Client.BaseCommands
{
    /// <summary>
    /// Gives the revision of the formatter's object at the given index.
    /// </summary>
    public delegate RevisionInfo GetRevisionInfoToResolveDelegate(int index);
}
