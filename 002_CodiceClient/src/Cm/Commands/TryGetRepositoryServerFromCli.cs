/*
 * Prompts on the console until the user names a usable server or declines to retry. Each round
 * reads a server name; an empty answer falls back to the suggested server. The name is resolved
 * through the org resolver and checked with the connection, then the PlasticServer is built and
 * the server is asked for its security working mode. A failure in either check reports an error
 * and asks whether to try again. True is returned only when both checks pass.
 */
using PlasticPipe;

using Codice.Client.BaseCommands;
using Codice.Client.Commands;
using Codice.Client.Common;
using Codice.CM.Common;
using Codice.CM.ConfigureHelper;

namespace Codice.Client.Cm.Commands
{
    internal static class TryGetRepositoryServerFromCli
    {
        public static bool TryGet(
            ICmdNotifier notifier,
            PlasticServer suggestedServer,
            IConsoleReader consoleReader,
            IUnityOrgResolver unityOrgResolver,
            out PlasticServer plasticServer,
            out SEIDWorkingMode seidWorkingMode)
        {
            // Callers get Invalid and NameWorkingMode whenever the method returns false.
            plasticServer = PlasticServer.Invalid;
            seidWorkingMode = SEIDWorkingMode.NameWorkingMode;

            while (true)
            {
                // The prompt shows the suggested server only when it is not Invalid.
                string labelText = suggestedServer == PlasticServer.Invalid ?
                    BaseCommandsLocalization.GetString(
                        BaseCommandsLocalization.Name.EnterServerToConfigure) :
                    BaseCommandsLocalization.GetString(
                        BaseCommandsLocalization.Name.EnterServerToConfigure_WithSuggestion,
                        ResolveServer.ToDisplayString(suggestedServer.OriginalUrl));

                string server = ConfigureHelper.GetValue(
                    labelText,
                    suggestedServer != PlasticServer.Invalid,
                    false,
                    consoleReader);

                // Blank or whitespace-only input becomes empty after trimming and selects the
                // suggested server's URL instead of resolving user input.
                server = server.Trim();

                string resolvedServer = string.IsNullOrEmpty(server) ?
                    suggestedServer.OriginalUrl :
                    ResolveServer.FromUserInput(server, unityOrgResolver);

                // An invalid server is reported using the text as typed, not its resolved form.
                if (!CmConnection.Get().IsValidServer(resolvedServer))
                {
                    string errorMessage = BaseCommandsLocalization.GetString(
                        BaseCommandsLocalization.Name.ServerParameterIsInvalid,
                        server);
                    string tryAgainText = BaseCommandsLocalization.GetString(
                        BaseCommandsLocalization.Name.PressYToTryAgainOrNToExit);

                    notifier.NotifyError(errorMessage);

                    if (!ConfigureHelper.GetYesOrNoAnswer(
                            tryAgainText, true, consoleReader))
                        return false;
                    continue;
                }

                plasticServer = CmConnection.Get().GetBuildPlasticServer().FromString(resolvedServer);

                // The second check asks the server for its working mode, and it fails on any
                // exception from that call.
                if (!TryGetSEIDWorkingMode(plasticServer, out seidWorkingMode))
                {
                    string errorMessage = BaseCommandsLocalization.GetString(
                        BaseCommandsLocalization.Name.ServerParameterNotAvailable,
                        server);
                    string tryAgainText = BaseCommandsLocalization.GetString(
                        BaseCommandsLocalization.Name.PressYToTryAgainOrNToExit);

                    notifier.NotifyError(errorMessage);

                    if (!ConfigureHelper.GetYesOrNoAnswer(
                            tryAgainText, true, consoleReader))
                        return false;
                    continue;
                }

                break;
            }

            return true;
        }

        /// <summary>
        /// Any exception from the working mode query counts as unavailable and sets the mode to
        /// NameWorkingMode.
        /// </summary>
        static bool TryGetSEIDWorkingMode(PlasticServer plasticServer, out SEIDWorkingMode workingMode)
        {
            try
            {
                workingMode = CmConnection.Get().GetServerSecurityWorkingMode(plasticServer.OriginalUrl);
                return true;
            }
            catch
            {
                workingMode = SEIDWorkingMode.NameWorkingMode;
                return false;
            }
        }
    }
}
