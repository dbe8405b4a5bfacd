/*
 * Holds the parsed xlink options; Rules stays null when no rule was given, and RootPath and the
 * target are unset for Show and for rule actions.
 */
using System.Collections.Generic;

namespace Codice.Client.Cm.Commands.Parameters
{
    class XlinkUserOptions
    {
        internal XlinkAction Action;
        internal string Path;
        internal string RootPath;
        internal string BranchOrCsetOrLabel;
        internal bool bWritable;
        internal bool bRelativeRepository;
        internal bool bRelativeServer;
        internal IList<string> Rules;
    }
}
