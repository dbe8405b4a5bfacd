/*
 * Holds a working mode and a parameter list that is never null. The parameterless constructor
 * gives mode None and no parameters. GetAllParameters returns the stored list itself, so changes
 * made through it change this configuration.
 */
using System.Collections.Generic;

namespace Codice.Client.IssueTracker
{
    /// <summary>
    /// The working mode and the parameters of an issue tracker extension.
    /// </summary>
    public class IssueTrackerConfiguration
    {
        public ExtensionWorkingMode WorkingMode;

        public IssueTrackerConfiguration()
            : this(ExtensionWorkingMode.None, new List<IssueTrackerConfigurationParameter>())
        {
        }

        public IssueTrackerConfiguration(
            ExtensionWorkingMode workingMode,
            List<IssueTrackerConfigurationParameter> parameters)
        {
            WorkingMode = workingMode;
            // A null list becomes an empty one, so GetAllParameters never returns null.
            mParameters = parameters ?? new List<IssueTrackerConfigurationParameter>();
        }

        public List<IssueTrackerConfigurationParameter> GetAllParameters()
        {
            return mParameters;
        }

        readonly List<IssueTrackerConfigurationParameter> mParameters;
    }
}
