/*
 * Holds one process-wide instance of GuiTesteableServices that records the testable window
 * handler, application, preferences window and, depending on which Init method ran, the
 * configuration window or the workspace window. Exactly one of the three Init methods should run
 * first. The static getters read fields of that instance, and only GetTesteableSwitcher checks for
 * a missing instance. Once an instance exists, every later Init call returns without changing
 * anything, so the first initializer decides which optional window is available for the rest of
 * the process.
 */
using GuiTest.Interfaces.Diff;

namespace GuiTest.Interfaces.Plastic
{
    public class GuiTesteableServices
    {
        ITesteableWindowHandler mTesteableWindowHandler;
        ITesteableApplication mTesteableApplication;

        // Windows

        ITesteablePreferencesWindow mTesteablePreferences;
        ITesteableConfigurationWindow mTesteableConfiguration;
        ITesteableWorkspaceWindow mTesteablePlastic;

        // End Windows

        static GuiTesteableServices mInstance;

        /// <summary>
        /// Creates the instance with the three shared parts and stores the configuration window,
        /// which only this initializer sets. For example, if InitForWorkspaceWindow ran first, this
        /// call is ignored and GetTesteableConfiguration keeps returning null.
        /// </summary>
        public static void InitForPreferences(
            ITesteableWindowHandler testeableWindowHandler,
            ITesteableApplication testeableApplication,
            ITesteablePreferencesWindow testeablePreferences,
            ITesteableConfigurationWindow testeableConfiguration)
        {
            if (mInstance != null)
                return;

            mInstance = new GuiTesteableServices(
                testeableWindowHandler,
                testeableApplication,
                testeablePreferences);

            mInstance.mTesteableConfiguration =
                testeableConfiguration;
        }

        public static void InitForSwitcher(
            ITesteableWindowHandler testeableWindowHandler,
            ITesteableApplication testeableApplication,
            ITesteablePreferencesWindow testeablePreferences)
        {
            if (mInstance != null)
                return;

            mInstance = new GuiTesteableServices(
                testeableWindowHandler,
                testeableApplication,
                testeablePreferences);
        }

        public static void InitForWorkspaceWindow(
            ITesteableWindowHandler testeableWindowHandler,
            ITesteableApplication testeableApplication,
            ITesteablePreferencesWindow testeablePreferences,
            ITesteableWorkspaceWindow testeablePlastic)
        {
            if (mInstance != null)
                return;

            mInstance = new GuiTesteableServices(
                testeableWindowHandler,
                testeableApplication,
                testeablePreferences);

            // This is the only place mTesteablePlastic is assigned. After InitForPreferences or
            // InitForSwitcher, GetTesteablePlastic returns null.
            mInstance.mTesteablePlastic = testeablePlastic;
        }

        /// <summary>
        /// Reads mInstance without a null check, so calling this before any Init method throws
        /// NullReferenceException. The same holds for the other getters, except
        /// GetTesteableSwitcher.
        /// </summary>
        public static ITesteableWindowHandler GetTesteableWindowHandler()
        {
            return mInstance.mTesteableWindowHandler;
        }

        public static ITesteableApplication GetTesteableApplication()
        {
            return mInstance.mTesteableApplication;
        }

        public static ITesteablePreferencesWindow GetTesteablePreferences()
        {
            return mInstance.mTesteablePreferences;
        }

        public static ITesteableConfigurationWindow GetTesteableConfiguration()
        {
            return mInstance.mTesteableConfiguration;
        }

        /// <summary>
        /// Returns null before initialization, and otherwise asks the window handler on every call
        /// instead of caching the switcher.
        /// </summary>
        public static ITesteableSwitcherWindow GetTesteableSwitcher()
        {
            if (mInstance == null)
                return null;

            return mInstance.mTesteableWindowHandler.GetTesteableSwitcher();
        }

        public static ITesteableWorkspaceWindow GetTesteablePlastic()
        {
            return mInstance.mTesteablePlastic;
        }

        GuiTesteableServices(
            ITesteableWindowHandler testeableWindowHandler,
            ITesteableApplication testeableApplication,
            ITesteablePreferencesWindow testeablePreferences)
        {
            mTesteableWindowHandler = testeableWindowHandler;
            mTesteableApplication = testeableApplication;
            mTesteablePreferences = testeablePreferences;
        }

        GuiTesteableServices()
        {
        }
    }
}
