/*
 * Tool lists keyed by revision type and file extensions; FileType is left out of the XML when
 * enDirectory, and the subclasses only separate merge and diff lists.
 */
using System.ComponentModel;

namespace Codice.Client.Common
{
    public class ToolData
    {
        [DefaultValue(Codice.CM.Common.EnumRevisionType.enDirectory)]
        public Codice.CM.Common.EnumRevisionType FileType;

        public string FileExtensions;
        public string[] Tools;
    }

    public class MergeToolData : ToolData
    {
    }

    public class DiffToolData : ToolData
    {
    }
}
