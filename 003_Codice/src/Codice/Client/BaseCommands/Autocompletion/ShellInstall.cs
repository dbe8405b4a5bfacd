/*
 * Adds or removes a shell startup snippet that calls "cm autocomplete" when the shell asks for
 * completions of cm. Install and Uninstall first replace an Unknown shell with
 * DetermineBestEffort's guess. TryInstall or TryUninstall then dispatch to the PowerShell or Bash
 * helper and turn any exception into exit code 1. Each helper reads the whole profile, uses a
 * fixed marker to decide whether the snippet is present, and then appends or cuts out the exact
 * snippet text.
 */
using System;
using System.IO;

using Codice.Client.Common;
using Codice.LogWrapper;

namespace Codice.Client.BaseCommands.Autocompletion
{
    static class ShellInstall
    {
        internal static int Install(ShellAutocompletion.ShellId shellId)
        {
            bool isShellSupported = true;
            // After this block shellId is never Unknown, because DetermineBestEffort returns only
            // PowerShell or Bash, so the switch in TryInstall always reaches a helper.
            if (shellId == ShellAutocompletion.ShellId.Unknown)
            {
                isShellSupported = false;
                shellId = DetermineShell.DetermineBestEffort();
            }

            // The notice is printed before any file is touched, so it appears even if installation
            // then fails.
            if (!isShellSupported)
            {
                Console.WriteLine(
                    "Your current shell is not supported yet." +
                    "{0}Going to install for {1}.",
                    Environment.NewLine, ShellIdToString(shellId));
            }

            return TryInstall(shellId);
        }

        /// <summary>
        /// Uses the same fallback as Install: an Unknown shell is replaced by the platform guess,
        /// and the user is told whose profile will be edited.
        /// </summary>
        internal static int Uninstall(ShellAutocompletion.ShellId shellId)
        {
            bool isShellSupported = true;
            if (shellId == ShellAutocompletion.ShellId.Unknown)
            {
                isShellSupported = false;
                shellId = DetermineShell.DetermineBestEffort();
            }

            if (!isShellSupported)
            {
                Console.WriteLine(
                    "Your current shell is not supported." +
                    "{0}Going to try to uninstall from {1}.",
                    Environment.NewLine, ShellIdToString(shellId));
            }

            return TryUninstall(shellId);
        }

        static int TryInstall(ShellAutocompletion.ShellId shellId)
        {
            try
            {
                switch (shellId)
                {
                    case ShellAutocompletion.ShellId.Bash:
                        BashAutocomplete.Install();
                        break;
                    case ShellAutocompletion.ShellId.PowerShell:
                        PowerShellAutocomplete.Install();
                        break;
                }

                // The result is 0 both when the helper changed the file and when it only reported
                // that nothing needed doing.
                return 0;
            }
            catch (Exception ex)
            {
                // Any exception from file access becomes exit code 1 instead of reaching Handle.
                LogException("There was an error installing autocomplete script", ex);
                return 1;
            }
        }

        static int TryUninstall(ShellAutocompletion.ShellId shellId)
        {
            try
            {
                switch (shellId)
                {
                    case ShellAutocompletion.ShellId.Bash:
                        BashAutocomplete.Uninstall();
                        break;
                    case ShellAutocompletion.ShellId.PowerShell:
                        PowerShellAutocomplete.Uninstall();
                        break;
                }

                return 0;
            }
            catch (Exception ex)
            {
                LogException("There was an error uninstalling autocomplete script", ex);
                return 1;
            }
        }

        static void LogException(string message, Exception ex)
        {
            string errMsg = string.Format("{0}: {1}", message, ex.Message);
            Console.Error.WriteLine(errMsg);
            mLog.Error(errMsg);
            // The short message goes to standard error and the error log, while the stack trace is
            // logged only at debug level.
            mLog.DebugFormat("StackTrace:{0}{1}", Environment.NewLine, ex.StackTrace);
        }

        static string ShellIdToString(ShellAutocompletion.ShellId shellid)
        {
            if (shellid == ShellAutocompletion.ShellId.Bash)
                return "Bash";

            if (shellid == ShellAutocompletion.ShellId.PowerShell)
                return "PowerShell";

            return "Unkown";
        }

        static class PowerShellAutocomplete
        {
            /// <summary>
            /// A missing profile is treated as empty. SCRIPT is appended only when the start marker
            /// is absent, so running install twice leaves a single copy.
            /// </summary>
            internal static void Install()
            {
                string targetProfile = GetProfilePath();
                string existingProfileContent = File.Exists(targetProfile) ?
                    File.ReadAllText(targetProfile) : string.Empty;

                if (existingProfileContent.Contains(SCRIPT_EXCERPT))
                {
                    Console.WriteLine("Autocompletion was already installed. Nothing to do!");
                    return;
                }

                // The WindowsPowerShell folder may not exist yet. Creating it first lets
                // AppendAllText create the profile file instead of failing on a missing directory.
                Directory.CreateDirectory(Path.GetDirectoryName(targetProfile));
                File.AppendAllText(targetProfile, SCRIPT);
                Console.WriteLine(
                    "{1} modified." +
                    "{0}You need to restart PowerShell for changes to take effect.",
                    Environment.NewLine, targetProfile);
            }

            internal static void Uninstall()
            {
                string targetProfile = GetProfilePath();
                string existingProfileContent = File.Exists(targetProfile) ?
                    File.ReadAllText(targetProfile) : string.Empty;
                
                // Presence is judged by the start marker alone, which also matches a copy the user
                // typed or edited by hand.
                if (!existingProfileContent.Contains(SCRIPT_EXCERPT))
                {
                    Console.WriteLine(
                        "Seems like autocompletion is not installed. Nothing to do!" +
                        "{0}You can still review {1} and manually remove the autocompletion script in case it wasn't correctly detected.",
                        Environment.NewLine, targetProfile);
                    return;
                }

                // FileMode.Truncate needs an existing file. That holds here, because the marker
                // can only be found in text read from a file that exists. The file is then
                // rewritten in full.
                using (var stream = new FileStream(targetProfile, FileMode.Truncate))
                using (var writer = new StreamWriter(stream))
                {
                    // Only exact copies of SCRIPT are cut out, each replaced by one newline. If
                    // the block was edited, the marker still matches, but Replace finds nothing
                    // and the file is rewritten unchanged.
                    writer.Write(existingProfileContent.Replace(SCRIPT, Environment.NewLine));
                }

                Console.WriteLine(
                    "{1} modified." +
                    "{0}You need to restart PowerShell for changes to take effect.",
                    Environment.NewLine, targetProfile);
            }

            /// <summary>
            /// Resolves to WindowsPowerShell\Microsoft.PowerShell_profile.ps1 under the current
            /// user's Documents folder.
            /// </summary>
            static string GetProfilePath()
            {
                return Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments),
                    "WindowsPowerShell", POWER_SHELL_PROFILE);
            }

            const string POWER_SHELL_PROFILE = "Microsoft.PowerShell_profile.ps1";

            const string SCRIPT_EXCERPT = "# cm autocomplete shell start";

            /// <summary>
            /// Registers a native argument completer for cm that runs cm autocomplete with the
            /// command text and cursor position, and turns each printed line into a completion
            /// result. The snippet keeps CR LF line endings, which is the text Uninstall searches
            /// for.
            /// </summary>
            const string SCRIPT = "\r\n# cm autocomplete shell start\r\nRegister-ArgumentCompleter -Native -CommandName cm -ScriptBlock {\r\n    param($commandName, $wordToComplete, $cursorPosition)\r\n    $fullpath = (Get-Command $wordToComplete.CommandElements[0]).Source\r\n\r\n    $arguments = $wordToComplete.Extent.ToString().Replace('\\\"', '\\\"')\r\n    cm autocomplete --line \"$arguments\" --position $cursorPosition | ForEach-Object {\r\n        [System.Management.Automation.CompletionResult]::new($_, $_, 'ParameterValue', $_)\r\n    }\r\n    }\r\n# cm autocomplete script end\r\n";
        }

        static class BashAutocomplete
        {
            internal static void Install()
            {
                string targetProfile = GetProfilePath();
                string existingProfileContent = File.Exists(targetProfile) ?
                    File.ReadAllText(targetProfile) : string.Empty;

                if (existingProfileContent.Contains(SCRIPT_EXCERPT))
                {
                    Console.WriteLine("Autocompletion was already installed. Nothing to do!");
                    return;
                }

                // Unlike the PowerShell helper, this creates no directory. GetScript converts the
                // line endings before the text is appended.
                File.AppendAllText(targetProfile, GetScript());
                Console.WriteLine(
                    "{1} modified." +
                    "{0}You need to restart Bash for changes to take effect.",
                    Environment.NewLine, targetProfile);
            }

            internal static void Uninstall()
            {
                string targetProfile = GetProfilePath();
                string existingProfileContent = File.Exists(targetProfile) ?
                    File.ReadAllText(targetProfile) : string.Empty;
                
                if (!existingProfileContent.Contains(SCRIPT_EXCERPT))
                {
                    Console.WriteLine(
                        "Seems like autocompletion is not installed. Nothing to do!" +
                        "{0}You can still review {1} and manually remove the autocompletion script in case it wasn't correctly detected.",
                        Environment.NewLine, targetProfile);
                    return;
                }

                using (var stream = new FileStream(targetProfile, FileMode.Truncate))
                using (var writer = new StreamWriter(stream))
                {
                    // GetScript is called again so that the searched text has the same line
                    // endings Install wrote, provided both run on the same platform.
                    writer.Write(existingProfileContent.Replace(GetScript(), Environment.NewLine));
                }

                Console.WriteLine(
                    "{1} modified." +
                    "{0}You need to restart Bash for changes to take effect.",
                    Environment.NewLine, targetProfile);
            }

            static string GetProfilePath()
            {
                return Path.Combine(Codice.Client.Common.Platform.GetHomePath(), BASH_PROFILE);
            }

            /// <summary>
            /// Replaces every CR LF in SCRIPT with the platform newline, so on non-Windows systems
            /// .bashrc receives plain LF lines.
            /// </summary>
            static string GetScript()
            {
                return SCRIPT.Replace(WINDOWS_ENDLINE, Environment.NewLine);
            }

            const string BASH_PROFILE = ".bashrc";

            /// <summary>
            /// The function name serves as the installed marker, because this snippet has no
            /// separate start comment like the PowerShell one.
            /// </summary>
            const string SCRIPT_EXCERPT = "_cm_complete()";

            const string WINDOWS_ENDLINE = "\r\n";
            /// <summary>
            /// Passes COMP_LINE and COMP_POINT to cm autocomplete, splits its output on newlines
            /// and fills COMPREPLY. A single suggestion is cut off at its first space, while
            /// several suggestions are each padded on the right to the width in COLUMNS.
            /// </summary>
            const string SCRIPT = "\r\n_cm_complete()\r\n{\r\n    local completions=`cm autocomplete --position ${COMP_POINT} --line \"${COMP_LINE}\"`\r\n\r\n# From the Bash manual, regarding 'Programmable Completion Builtins'\r\n# -W wordlist\r\n# The wordlist is split using the characters in the IFS special variable\r\n# as delimiters, and each resultant word is expanded. The possible\r\n# completions are the members of the resultant list which match the word\r\n# being completed.\r\n    local IFS=$'\\n'\r\n    local suggestions=($(compgen -W \"$completions\"))\r\n\r\n    if [ \"${#suggestions[@]}\" == \"1\" ];\r\n    then\r\n        local number=\"${suggestions[0]/%\\ */}\"\r\n        COMPREPLY=(\"$number\")\r\n    else\r\n        for i in \"${!suggestions[@]}\";\r\n        do\r\n            suggestions[$i]=\"$(printf '%*s' \"-$COLUMNS\" \"${suggestions[$i]}\")\"\r\n        done\r\n\r\n        COMPREPLY=(\"${suggestions[@]}\")\r\n\r\n    fi\r\n}\r\n\r\ncomplete -F _cm_complete cm\r\n";
        }

        /// <summary>
        /// Used only by LogException, so only failures are logged and successful edits are not.
        /// </summary>
        static readonly ILog mLog = LogManager.GetLogger("ShellInstall");
    }
}
