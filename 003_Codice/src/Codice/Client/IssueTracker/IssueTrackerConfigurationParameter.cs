/*
 * Plain holder with public mutable fields: the parameterless constructor leaves them at their
 * defaults (null strings, type String, IsGlobal false), and the other constructor sets all four.
 */
namespace Codice.Client.IssueTracker
{
    /// <summary>
    /// One named value of an issue tracker configuration.
    /// </summary>
    public class IssueTrackerConfigurationParameter
    {
        public string Name;
        public string Value;
        public IssueTrackerConfigurationParameterType Type;
        public bool IsGlobal;

        public IssueTrackerConfigurationParameter()
        {
        }

        public IssueTrackerConfigurationParameter(
            string name,
            string value,
            IssueTrackerConfigurationParameterType type,
            bool isGlobal)
        {
            Name = name;
            Value = value;
            Type = type;
            IsGlobal = isGlobal;
        }
    }
}
