/*
 * A console command that takes one value and prints either its encrypted or its decrypted form
 * through CryptoServices, chosen by a flag. The description, usage and help texts come from
 * localized resource keys.
 */
using Codice.CM.Common;
using Codice.Client.Common;
using Codice.Utils;

namespace Codice.Client.Cm
{
    class CryptCmd : Commands.BaseConsoleCmd
    {
        protected override string DoGetDescription()
        {
            return CmHelpLocalization.GetString("CMD_DESCRIPTION_CRYPT");
        }

        protected override string DoGetUsage()
        {
            return CmHelpLocalization.GetString("CMD_USAGE_CRYPT");
        }

        protected override string DoGetHelp()
        {
            return CmHelpLocalization.GetString("CMD_HELP_CRYPT");
        }

        public override int Execute(CommandLineArguments cla)
        {
            cla.DontExpandWildcards();
            string arg = cla.ReadArgument();

            // A missing or empty value returns exit code 1 without printing any message.
            if (arg == string.Empty || arg == null)
                return 1;

            // The mere presence of --decrypt switches to decryption. Without it, the command
            // encrypts.
            if (cla["--decrypt"] != null)
            {
                NotifyMessage(string.Format(
                    "DECRYPTED: {0}", CryptoServices.GetDecryptedPassword(arg)));
                return 0;
            }

            NotifyMessage(string.Format(
                "ENCRYPTED: {0}", CryptoServices.GetEncryptedPassword(arg)));
            return 0;
        }
    }
}
