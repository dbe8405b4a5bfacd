/*
 * Plain data holders for a directory conflict: user-facing text describing the conflict and each
 * side's operation, and an action pairing display text with its resolve kind.
 */
using System.Xml.Serialization;
using Codice.LogWrapper;

namespace Codice.Client.BaseCommands.Merge
{
    public class DirectoryConflictUserInfo
    {
        public string ConflictTitle;
        public string ConflictExplanation;

        public string SourceOperation;
        public string DestinationOperation;
    }

    public class DirectoryConflictAction
    {
        public string ActionText;
        public DirectoryConflictResolveActions ActionKind;
    }
}
