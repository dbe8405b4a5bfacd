/*
 * Creates and edits triggers on a server after running the same client-side checks. A web trigger
 * path must be valid, and the trigger name must fit within NameFieldSize and pass the object-name
 * check. Only then is the trigger handler for that server called. Create returns the handler's
 * TriggerInfo, and Edit returns nothing.
 */
using Codice.Utils;
using Codice.CM.Common;
using Codice.CM.Triggers;

using Codice.Client.Common;

namespace Codice.Client.BaseCommands
{
    public static class Trigger
    {
        public static TriggerInfo Create(TriggerInfo trigger, string server)
        {
            CheckWebTriggerPath(trigger.Path);
            ArgumentsCheck.CheckFieldSize(trigger.Name,
                LocalizedField.GetTriggerNameField(), NameFieldSize);
            ArgumentsCheck.CheckObjectName(
                trigger.Name, LocalizedField.GetTriggerNameField());

            return CmConnection.Get().GetTriggerHandler(
                server).CreateTrigger(trigger);
        }

        /// <summary>
        /// Paths that are not web triggers are not checked here.
        /// </summary>
        static void CheckWebTriggerPath(string path)
        {
            if (!TriggerProcess.IsWebTrigger(path))
                return;

            string uri = TriggerProcess.GetUriWithoutPrefix(path);

            if (TriggerProcess.IsEmailWebTrigger(path))
            {
                string errorMsg;

                // Email web triggers are validated on the URI with its prefix removed. The
                // validator's message and that URI both go into the error.
                if (!ValidateEmailWebtrigger.FromPayload(uri, out errorMsg))
                {
                    throw new CmClientException(
                        "CMD_ERROR_INVALID_WEBTRIGGER_URI",
                        string.Format(
                            "{0} [{1}]",
                            errorMsg,
                            uri));
                }
            }
            else
            {
                // Other web triggers are checked on the full path, prefix included, but the error
                // reports the path with the prefix removed.
                if (!TriggerProcess.IsValidURI(path))
                {
                    throw new CmClientException(
                        "CMD_ERROR_INVALID_WEBTRIGGER_URI",
                        TriggerProcess.GetUriWithoutPrefix(path));
                }
            }
        }

        public static void Edit(TriggerInfo trigger, string server)
        {
            CheckWebTriggerPath(trigger.Path);
            ArgumentsCheck.CheckFieldSize(trigger.Name,
                LocalizedField.GetTriggerNameField(), NameFieldSize);
            ArgumentsCheck.CheckObjectName(
                trigger.Name, LocalizedField.GetTriggerNameField());

            CmConnection.Get().GetTriggerHandler(server).UpdateTrigger(trigger);
        }

        /// <summary>
        /// The maximum trigger name size passed to CheckFieldSize by both Create and Edit.
        /// </summary>
        const int NameFieldSize = 100;
    }
}
