/*
 * Immutable name and value pair for one log4net thread context property.
 */
namespace Codice.LogWrapper
{
    public class ContextPropertyInfo
    {
        public readonly string Name;
        public readonly object Value;

        public ContextPropertyInfo(
            string name, object value)
        {
            Name = name;
            Value = value;
        }
    }
}
