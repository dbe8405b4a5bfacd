/*
 * Holds one child item together with the kind of change recorded for it. Name falls back to an
 * empty string when no child was given, while Child itself stays null.
 */
using Codice.CM.Common;

namespace Codice.Client.BaseCommands.Differences
{
    public class ChildrenItemChange
    {
        public string Name
        {
            get { return mChild == null ? string.Empty : mChild.Name; }
        }

        public ChildrenItemChangeType Type
        {
            get { return mType; }
        }

        public ChildItem Child { get { return mChild; } }

        public ChildrenItemChange(
            ChildItem child,
            ChildrenItemChangeType type)
        {
            mType = type;
            mChild = child;
        }

        ChildrenItemChangeType mType;
        ChildItem mChild = null;
    }
}
