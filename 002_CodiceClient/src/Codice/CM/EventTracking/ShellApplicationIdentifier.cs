/*
 * Works out which application launched the current process and returns the matching
 * ApplicationIdentifier, falling back to Shell. It inspects the process tree and, for the devenv
 * check, the direct parent process. Get captures the tree, logs it at debug level and runs a fixed
 * sequence of checks in which the first match wins. Each check is a case-insensitive test on
 * process names, name prefixes or the command lines of java processes. An exception while building
 * or classifying the tree is logged and turns into Shell.
 */
using System;
using System.Collections.Generic;

using Codice.Client.Common.EventTracking;
using Codice.Client.Common.ProcessTree;
using Codice.LogWrapper;

namespace Codice.CM.EventTracking
{
    public static class ShellApplicationIdentifier
    {
        /// <summary>
        /// Errors from ProcessTree.Get or from the checks are caught and logged with message and
        /// stack trace, and Shell is returned instead.
        /// </summary>
        internal static ApplicationIdentifier Get()
        {
            ApplicationIdentifier result;

            try
            {
                List<ProcessTreeNode> processTree = ProcessTree.Get();
                LogProcessTree(processTree);

                // The chosen identifier is returned from inside the try block; only an exception
                // reaches the Shell fallback below.
                result = GetFromProcessTree(processTree);

                return result;
            }
            catch (Exception ex)
            {
                mLog.ErrorFormat("Error determining the application identifier: {0}", ex.Message);
                mLog.DebugFormat("Stack trace:{0}{1}", Environment.NewLine, ex.StackTrace);
            }

            return ApplicationIdentifier.Shell;
        }

        /// <summary>
        /// The order of checks decides the result when several match. A tree holding both rider64
        /// and idea processes returns Rider, and UE4Editor is tested before the UnrealEditor
        /// prefix. For a tree of a shell and a java process whose command holds "-Dmaven.home=...",
        /// the Maven check is the first to match. The devenv test comes last and looks only at the
        /// direct parent, not at the tree passed in.
        /// </summary>
        public static ApplicationIdentifier GetFromProcessTree(List<ProcessTreeNode> processTree)
        {
            if (IsEclipse(processTree))
            {
                return ApplicationIdentifier.Eclipse;
            }

            if (IsRider(processTree))
            {
                return ApplicationIdentifier.Rider;
            }

            if (IsIntelliJ(processTree))
            {
                return ApplicationIdentifier.IntelliJ;
            }

            if (IsCrucible(processTree))
            {
                return ApplicationIdentifier.Crucible;
            }

            if (IsBamboo(processTree))
            {
                return ApplicationIdentifier.BambooAgent;
            }

            if (IsTeamCity(processTree))
            {
                return ApplicationIdentifier.TeamCityAgent;
            }

            if (IsPolarion(processTree))
            {
                return ApplicationIdentifier.Polarion;
            }

            if (IsMaven(processTree))
            {
                return ApplicationIdentifier.Maven;
            }

            if (IsGoCD(processTree))
            {
                return ApplicationIdentifier.GoCD;
            }

            if (IsFmod(processTree))
            {
                return ApplicationIdentifier.Fmod;
            }

            if (IsUnreal4(processTree))
            {
                return ApplicationIdentifier.Unreal4;
            }

            if (IsUnrealEditor(processTree))
            {
                return ApplicationIdentifier.UnrealEditor;
            }

            if (IsWwise(processTree))
            {
                return ApplicationIdentifier.Wwise;
            }

            if (IsVisualStudioCode(processTree))
            {
                return ApplicationIdentifier.VSCode;
            }

            if (IsBlender(processTree))
            {
                return ApplicationIdentifier.Blender;
            }

            if (IsVisualStudio())
            {
                return ApplicationIdentifier.VisualStudio;
            }

            return ApplicationIdentifier.Shell;
        }

        static bool IsEclipse(List<ProcessTreeNode> processTree)
        {
            return ProcessExists("eclipse", processTree);
        }

        /// <summary>
        /// Matches a native rider or rider64 process, or a java process whose command line mentions
        /// jetbrains.rider.
        /// </summary>
        static bool IsRider(List<ProcessTreeNode> processTree)
        {
            if (ProcessExists("rider", processTree) ||
                ProcessExists("rider64", processTree))
            { return true; }

            if (ProcessContainsTextInCommand(
                "java", "jetbrains.rider", processTree))
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Same shape as the Rider check, using idea, idea64 and com.intellij.idea.
        /// </summary>
        static bool IsIntelliJ(List<ProcessTreeNode> processTree)
        {
            if (ProcessExists("idea", processTree) ||
                ProcessExists("idea64", processTree))
            { return true; }

            if (ProcessContainsTextInCommand(
                "java", "com.intellij.idea", processTree))
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Matches the fecru32 or fecru64 launchers, or a java command that runs fisheyeboot.jar.
        /// </summary>
        static bool IsCrucible(List<ProcessTreeNode> processTree)
        {
            if (ProcessExists("fecru32", processTree) ||
                ProcessExists("fecru64", processTree))
            { return true; }

            if (ProcessContainsTextInCommand(
                "java", "fisheyeboot.jar", processTree))
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// The two text checks run independently over all java processes, so the Bootstrap class
        /// and the word bamboo may be found in two different java command lines.
        /// </summary>
        static bool IsBamboo(List<ProcessTreeNode> processTree)
        {
            if (ProcessContainsTextInCommand(
                "java", "org.apache.catalina.startup.Bootstrap", processTree) &&
                ProcessContainsTextInCommand("java", "bamboo", processTree))
            {
                return true;
            }

            return false;
        }

        static bool IsTeamCity(List<ProcessTreeNode> processTree)
        {
            // A process named TeamCityService is enough on its own. Otherwise the same two-part
            // java test as in IsBamboo is used, with teamcity.
            if (ProcessExists("TeamCityService", processTree))
            {
                return true;
            }

            if (ProcessContainsTextInCommand(
                "java", "org.apache.catalina.startup.Bootstrap", processTree) &&
                ProcessContainsTextInCommand("java", "teamcity", processTree))
            {
                return true;
            }

            return false;
        }

        static bool IsPolarion(List<ProcessTreeNode> processTree)
        {
            return false;
        }

        /// <summary>
        /// Any java process whose command line contains maven.home counts.
        /// </summary>
        static bool IsMaven(List<ProcessTreeNode> processTree)
        {
            if (ProcessContainsTextInCommand("java", "maven.home", processTree))
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Likewise, go.jar in a java command line is the sign here.
        /// </summary>
        static bool IsGoCD(List<ProcessTreeNode> processTree)
        {
            if (ProcessContainsTextInCommand("java", "go.jar", processTree))
            {
                return true;
            }

            return false;
        }

        static bool IsFmod(List<ProcessTreeNode> processTree)
        {
            if (ProcessExists("FMOD Studio", processTree))
            {
                return true;
            }

            return false;
        }

        static bool IsUnreal4(List<ProcessTreeNode> processTree)
        {
            return ProcessExists("UE4Editor", processTree);
        }

        static bool IsUnrealEditor(List<ProcessTreeNode> processTree)
        {
            // A prefix test, so names such as UnrealEditor-Cmd also match.
            return ProcessStartingWithNameExists("UnrealEditor", processTree);
        }

        /// <summary>
        /// Compares whole names ignoring case, so "code" satisfies the "Code" check but "Code
        /// Helper" does not.
        /// </summary>
        static bool ProcessExists(string name, List<ProcessTreeNode> processTree)
        {
            foreach (ProcessTreeNode node in processTree)
            {
                if (node.ProcessName.Equals(name, StringComparison.InvariantCultureIgnoreCase))
                {
                    return true;
                }
            }

            return false;
        }

        static bool ProcessStartingWithNameExists(
            string name, List<ProcessTreeNode> processTree)
        {
            foreach (ProcessTreeNode node in processTree)
            {
                if (node.ProcessName.StartsWith(name, StringComparison.InvariantCultureIgnoreCase))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Checks only the immediate parent from ParentProcess.Get, and treats a missing parent as
        /// no match.
        /// </summary>
        static bool ParentExist(string name)
        {
            var parentProcess = ParentProcess.Get();

            if (parentProcess == null)
                return false;

            if (parentProcess.ProcessName.Equals(name, StringComparison.InvariantCultureIgnoreCase))
            {
                return true;
            }

            return false;
        }

        static bool IsWwise(List<ProcessTreeNode> processTree)
        {
            return ProcessExists("Wwise", processTree);
        }

        static bool IsVisualStudioCode(List<ProcessTreeNode> processTree)
        {
            return ProcessExists("Code", processTree);
        }

        static bool IsBlender(List<ProcessTreeNode> processTree)
        {
            return ProcessExists("blender", processTree);
        }

        static bool IsVisualStudio()
        {
            return ParentExist("devenv");
        }

        /// <summary>
        /// Looks only at processes named processName that have a non-empty command line, and
        /// searches that line for text ignoring case. The first hit returns true.
        /// </summary>
        static bool ProcessContainsTextInCommand(
            string processName, string text, List<ProcessTreeNode> processTree)
        {
            foreach (ProcessTreeNode node in processTree)
            {
                if (!node.ProcessName.Equals(
                    processName, StringComparison.InvariantCultureIgnoreCase))
                {
                    continue;
                }

                if (string.IsNullOrEmpty(node.Command))
                {
                    continue;
                }

                if (node.Command.IndexOf(text, StringComparison.InvariantCultureIgnoreCase) > 0)
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Writes a one-line summary such as "Started by bash(120), sshd(45)", then one line per
        /// process with its command, all at debug level. Its own try/catch keeps a logging failure
        /// inside this method, so Get still goes on to classify the tree.
        /// </summary>
        static void LogProcessTree(List<ProcessTreeNode> processTree)
        {
            try
            {
                var json = new List<string>();

                foreach (ProcessTreeNode node in processTree)
                    json.Add(string.Format(
                        "{0}({1})",
                        node.ProcessName,
                        node.Id));

                mLog.DebugFormat("Started by {0}", string.Join(", ", json));

                mLog.Debug("Detailed process info:");
                foreach (ProcessTreeNode node in processTree)
                    mLog.DebugFormat(
                        "* {0}({1}): [{2}]",
                        node.ProcessName,
                        node.Id,
                        node.Command);
            }
            catch (Exception ex)
            {
                mLog.ErrorFormat("Error logging the process tree: {0}", ex.Message);
                mLog.DebugFormat("Stack trace:{0}{1}", Environment.NewLine, ex.StackTrace);
            }
        }

        static readonly ILog mLog = LogManager.GetLogger("Shell");
    }
}
