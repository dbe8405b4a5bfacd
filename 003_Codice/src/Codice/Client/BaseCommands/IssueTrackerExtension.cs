/*
 * Loads and holds one issue tracker extension for a repository. On construction it checks that the
 * edition allows extensions, takes the first extension listed in the client configuration, loads
 * its factory from the DLL by reflection, builds the merged configuration for the repository, lets
 * the factory adjust that configuration, then creates the extension and connects it. The other
 * members read from the loaded state (working mode, parameters, branch prefixes, configured user)
 * and fall back to neutral values when nothing was loaded. Reset disconnects and loads again. The
 * same reflection helper also serves the DevOps operations factory used by the command layer.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;

using Codice.CM.Common;
using Codice.Client.BaseCommands.IssueTracker;
using Codice.Client.BaseCommands.Config;
using Codice.Client.Commands;
using Codice.Client.Common;
using Codice.Client.IssueTracker;
using Codice.CM.ConfigureHelper;
using Codice.LogWrapper;
using Codice.Utils;

namespace Codice.Client.BaseCommands
{
    public class IssueTrackerExtension : IIssueTrackerExtension
    {
        public IPlasticIssueTrackerExtension Extension { get { return mExtension; } }
        public IPlasticIssueTrackerExtensionFactory Factory { get { return mExtensionFactory; } }

        public IssueTrackerExtension(
            IGlobalConfig globalConfig,
            RepositorySpec repSpec)
        {
            // Without the Extensions capability the constructor returns before setting any field,
            // so the object stays empty: the working mode reads Disconnected, the parameter list
            // is empty, the name is "Unknown" and the prefix is "none".
            if (!EditionManager.Get().CheckCapability(EnumEditionCapabilities.Extensions))
                return;

            mGlobalConfig = globalConfig;
            mRepSpec = repSpec;

            mIssueTrackerEventTracker = new TrackIssueTrackerEvent(mRepSpec);

            InitializeExtensions(mGlobalConfig);
        }

        public ExtensionWorkingMode GetWorkingMode()
        {
            if (mConfiguration == null)
                return ExtensionWorkingMode.Disconnected;

            return mConfiguration.WorkingMode;
        }

        public List<IssueTrackerConfigurationParameter> GetConfigurationParameters()
        {
            if (mConfiguration == null)
                return new List<IssueTrackerConfigurationParameter>();

            return mConfiguration.GetAllParameters();
        }

        public string ExtensionName
        {
            get
            {
                if (mExtension != null)
                    return mExtension.GetExtensionName();

                return "Unknown";
            }
        }

        public string AttributePrefix
        {
            get
            {
                if (mExtensionFactory != null)
                    return mExtensionFactory.GetIssueTrackerName().ToLower();

                return "none";
            }
        }

        /// <summary>
        /// Returns the non-empty values of the Prefix-typed parameters, in configuration order.
        /// Both the extension and the configuration must be loaded, or the list is empty.
        /// </summary>
        public List<string> GetBranchPrefixes()
        {
            List<string> prefixes = new List<string>();

            if (mExtension == null || mConfiguration == null)
                return prefixes;

            foreach (IssueTrackerConfigurationParameter parameter in mConfiguration.GetAllParameters())
            {
                if (parameter == null) continue;
                if (!parameter.Type.Equals(IssueTrackerConfigurationParameterType.Prefix))
                    continue;

                string prefix = parameter.Value;

                if (!string.IsNullOrEmpty(prefix))
                    prefixes.Add(prefix);
            }

            return prefixes;
        }

        public string GetConfiguredUser()
        {
            if (mExtension == null || mConfiguration == null)
                return string.Empty;

            foreach (IssueTrackerConfigurationParameter parameter in mConfiguration.GetAllParameters())
            {
                // The first parameter whose lower-cased name starts with "user" wins, e.g.
                // "UserName" or "User". Its value is returned even if it is empty.
                if (parameter.Name.ToLower().StartsWith("user"))
                    return parameter.Value;
            }

            return string.Empty;
        }

        /// <summary>
        /// The old extension is disconnected before the new one loads, so there is never more than
        /// one connection from this object.
        /// </summary>
        public void Reset()
        {
            ShutdownExtension();
            InitializeExtensions(mGlobalConfig);
        }

        void InitializeExtensions(IGlobalConfig globalConfig)
        {
            ClientConfig clientConfig = ClientConfig.Get();

            if (clientConfig == null)
                return;

            ExtensionConfig[] clientExtensions = clientConfig.GetExtensions();

            if (clientExtensions == null || clientExtensions.Length == 0)
                return;

            // Only the first configured extension is ever loaded, and any others are ignored.
            LoadExtension(globalConfig, clientExtensions[0]);
        }

        void LoadExtension(
            IGlobalConfig globalConfig,
            ExtensionConfig extension)
        {
            try
            {
                // AssemblyFile is resolved against the application folder.
                string dllAssemblyFilePath = Path.Combine(
                    ApplicationLocation.GetAppPath(), extension.AssemblyFile);

                mLog.DebugFormat("Loading extension {0}", dllAssemblyFilePath);

                mExtensionFactory = GetIssueTrackerExtensionFactory(dllAssemblyFilePath);

                // When the DLL has no matching factory type, loading stops silently with no
                // extension registered.
                if (mExtensionFactory == null)
                    return;

                mConfiguration = GetIssueTrackerConfiguration(globalConfig);

                // The configuration has to be ready before the factory creates the extension,
                // because it is passed in at creation. RegisterExtension then connects it.
                RegisterExtension(mExtensionFactory.GetIssueTrackerExtension(mConfiguration));

                mIssueTrackerEventTracker.IssueTrackerLoaded(mExtension.GetExtensionName());
            }
            catch (Exception ex)
            {
                mLog.ErrorFormat("Error loading extension: {0}", ex.Message);
                mLog.DebugFormat("Stack trace: {0}", ex.StackTrace);
                // Any failure, including from Connect or the factory, is logged and rethrown as a
                // CmException, so the constructor and Reset can throw.
                throw new CmException(ex, "PROBLEM_LOADING_EXTENSION");
            }
        }

        public IPlasticIssueTrackerExtensionFactory GetIssueTrackerExtensionFactory(
            string issueTrackerExtensionDllFullPath)
        {
            return GetFactory<IPlasticIssueTrackerExtensionFactory>(
                issueTrackerExtensionDllFullPath);
        }

        internal static IDevOpsTaskOperationsFactory GetDevOpsTaskOperationsFactory(
            string issueTrackerExtensionDllFullPath)
        {
            return GetFactory<IDevOpsTaskOperationsFactory>(
                issueTrackerExtensionDllFullPath);
        }

        /// <summary>
        /// Loads the assembly and returns an instance of the first type that has an interface with
        /// T's simple name and a public parameterless constructor. The match is by name, so the
        /// `as` cast yields null if the type found does not really implement T. It also returns
        /// null when no type qualifies.
        /// </summary>
        static T GetFactory<T>(string issueTrackerExtensionDllFullPath) where T : class
        {
            Assembly tpTypeAssembly = Assembly.LoadFrom(issueTrackerExtensionDllFullPath);

            if (tpTypeAssembly == null)
                return null;

            foreach (Type type in tpTypeAssembly.GetTypes())
            {
                if (type.GetInterface(typeof(T).Name) == null)
                {
                    continue;
                }

                ConstructorInfo info = type.GetConstructor(new Type[] { });

                if (info == null)
                {
                    continue;
                }

                return info.Invoke(new object[] { }) as T;
            }

            return null;
        }

        void RegisterExtension(IPlasticIssueTrackerExtension initializer)
        {
            mExtension = initializer;

            if (mExtension != null)
                mExtension.Connect();
        }

        void ShutdownExtension()
        {
            if (mExtension != null)
                mExtension.Disconnect();

            mExtension = null;
        }

        /// <summary>
        /// With no repository, an empty configuration is used. Otherwise the merged global and
        /// local configuration is loaded, with server download allowed, and the factory's
        /// GetConfiguration gets the final say. It receives null when neither file exists.
        /// </summary>
        IssueTrackerConfiguration GetIssueTrackerConfiguration(IGlobalConfig globalConfig)
        {
            if (mRepSpec == null)
                return new IssueTrackerConfiguration();

            IssueTrackerConfiguration configuration =
                IssueTrackerConfigurationLoader.LoadConfig(
                    globalConfig,
                    mRepSpec,
                    mExtensionFactory.GetIssueTrackerName(),
                    true);

            configuration = mExtensionFactory.GetConfiguration(configuration);

            return configuration;
        }

        readonly IGlobalConfig mGlobalConfig;
        readonly RepositorySpec mRepSpec;
        readonly TrackIssueTrackerEvent mIssueTrackerEventTracker;
        /// <summary>
        /// Set by RegisterExtension and cleared by ShutdownExtension. Most queries check it before
        /// reading the configuration.
        /// </summary>
        IPlasticIssueTrackerExtension mExtension;
        IPlasticIssueTrackerExtensionFactory mExtensionFactory;
        IssueTrackerConfiguration mConfiguration;

        static readonly ILog mLog = LogManager.GetLogger("IssueTrackerExtension");
    }
}
