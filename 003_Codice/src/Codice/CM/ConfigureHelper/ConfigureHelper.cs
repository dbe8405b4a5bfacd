/*
 * Runs a console setup dialog and checks setup values given as command-line arguments. Interactive
 * methods print a numbered menu or a prompt, read answers through an IConsoleReader and loop until
 * the answer is valid. Their results feed each other: the chosen edition limits the working modes
 * offered, and the chosen working mode decides whether LDAP details are asked. The parameter path
 * validates a ConfigureArgs set with CheckCommonParameters and then builds the security string
 * from it. For LDAP, both paths build that string with BuildSecurityConfigString; any other mode
 * gets a fixed default string.
 */
using System;
using System.Collections.Generic;
using Codice.CM.Common;
using Codice.CM.SEIDInfo;
using Codice.Client.Common;
using Codice.Utils;
using System.Runtime.CompilerServices;

namespace Codice.CM.ConfigureHelper
{
    public static class ConfigureHelper
    {
        /// <summary>
        /// Returned for every working mode except LDAP, by both the interactive path and the
        /// parameter path.
        /// </summary>
        const string DEFAULT_SECURITY_CONFIG = "::389:::";

        /// <summary>
        /// The menu offers every Edition name, and the chosen name is parsed back into the enum.
        /// </summary>
        public static Edition GetEdition(IConsoleReader consoleReader)
        {
            string licenseEdition = GetValidValue(
                ConfigureHelperLocalization.GetString(ConfigureHelperLocalization.Name.ConfiguringEdition),
                ConfigureHelperLocalization.GetString(ConfigureHelperLocalization.Name.ChooseEdition),
                Enum.GetNames(typeof(Edition)),
                consoleReader);

            return GetEdition(licenseEdition);
        }

        /// <summary>
        /// Matches case-insensitively. An unknown name makes Enum.Parse throw ArgumentException.
        /// </summary>
        public static Edition GetEdition(string licenseEdition)
        {
            return (Edition)Enum.Parse(
                typeof(Edition), licenseEdition, true);
        }

        /// <summary>
        /// The chosen menu entry is passed through GetCultureId, and that id, not the entry, is
        /// what gets applied and returned. Prompts printed before this call use whatever language
        /// was active then.
        /// </summary>
        public static string GetLanguage(IConsoleReader consoleReader)
        {
            string languageToUse = GetValidValue(
                ConfigureHelperLocalization.GetString(ConfigureHelperLocalization.Name.ConfiguringLanguage),
                ConfigureHelperLocalization.GetString(ConfigureHelperLocalization.Name.ChooseLanguage),
                Localization.GetAvailableCultures(),
                consoleReader);

            string languageCode = Localization.GetCultureId(languageToUse);

            // Set language for ConfigureHelper to show localized messages
            Localization.Init(languageCode);
            ConfigureHelperLocalization.SetLanguage(languageCode);

            return languageCode;
        }

        /// <summary>
        /// Menu entries look like 'NameWorkingMode (label)'. The text before the first space is
        /// parsed back to the enum, and its name is returned.
        /// </summary>
        public static string GetWorkingMode(Edition licenseEdition, IConsoleReader consoleReader)
        {
            return GetSeidWorkingModeFromReadableString(GetValidValue(
                ConfigureHelperLocalization.GetString(ConfigureHelperLocalization.Name.ConfiguringWorkingMode),
                ConfigureHelperLocalization.GetString(ConfigureHelperLocalization.Name.ChooseWorkingMode),
                ListWorkingModes(licenseEdition),
                consoleReader)).ToString();
        }

        /// <summary>
        /// Manual, SSO and OIDC modes are always left out, and AD and LDAP are offered only for
        /// Edition.Team. For any other edition, AD and LDAP are missing from the list. The
        /// remaining modes keep the order of Enum.GetValues.
        /// </summary>
        public static IEnumerable<string> ListWorkingModes(Edition licenseEdition)
        {
            List<string> workingModes = new List<string>();
            foreach (SEIDWorkingMode mode in Enum.GetValues(typeof(SEIDWorkingMode)))
            {
                if (mode == SEIDWorkingMode.ManualWorkingMode)
                {
                    continue;
                }

                if (mode == SEIDWorkingMode.SSOWorkingMode)
                    continue;

                if (mode == SEIDWorkingMode.ADWorkingMode &&
                    licenseEdition != Edition.Team)
                {
                    continue;
                }

                if (mode == SEIDWorkingMode.LDAPWorkingMode &&
                    licenseEdition != Edition.Team)
                {
                    continue;
                }

                if (mode == SEIDWorkingMode.OIDCWorkingMode)
                {
                    continue;
                }

                workingModes.Add(string.Format("{0} ({1})", mode,
                    GetReadableSeidWorkingMode(mode)));
            }

            return workingModes;
        }

        /// <summary>
        /// Modes without a case, and any undefined value, get an empty label.
        /// </summary>
        public static string GetReadableSeidWorkingMode(SEIDWorkingMode mode)
        {
            switch (mode)
            {
                case SEIDWorkingMode.NameWorkingMode:
                    return ConfigureHelperLocalization.GetString(
                        ConfigureHelperLocalization.Name.NameWorkingMode);
                case SEIDWorkingMode.NameIDWorkingMode:
                    return ConfigureHelperLocalization.GetString(
                        ConfigureHelperLocalization.Name.NameIdWorkingMode);
                case SEIDWorkingMode.ADWorkingMode:
                    return ConfigureHelperLocalization.GetString(
                        ConfigureHelperLocalization.Name.AdWorkingMode);
                case SEIDWorkingMode.LDAPWorkingMode:
                    return ConfigureHelperLocalization.GetString(
                        ConfigureHelperLocalization.Name.LdapWorkingMode);
                case SEIDWorkingMode.UPWorkingMode:
                    return ConfigureHelperLocalization.GetString(
                        ConfigureHelperLocalization.Name.UpWorkingMode);
                case SEIDWorkingMode.SSOWorkingMode:
                    return ConfigureHelperLocalization.GetString(
                        ConfigureHelperLocalization.Name.SSOWorkingMode);
                case SEIDWorkingMode.OIDCWorkingMode:
                    return ConfigureHelperLocalization.GetString(
                        ConfigureHelperLocalization.Name.OIDCWorkingMode);
                case SEIDWorkingMode.SAMLWorkingMode:
                    return ConfigureHelperLocalization.GetString(
                        ConfigureHelperLocalization.Name.SamlWorkingMode);
                default:
                    return string.Empty;
            }
        }

        /// <summary>
        /// Cuts at the first space, so 'LDAPWorkingMode (label)' becomes 'LDAPWorkingMode'. Parsing
        /// is case-sensitive here. Text that Enum.Parse rejects, including an empty string, falls
        /// back to UPWorkingMode instead of throwing. A null argument throws at IndexOf, which is
        /// outside the try.
        /// </summary>
        public static SEIDWorkingMode GetSeidWorkingModeFromReadableString(
            string readableString)
        {
            int spaceIndex = readableString.IndexOf(' ');

            if (spaceIndex != -1)
                readableString = readableString.Remove(spaceIndex);

            try
            {
                return (SEIDWorkingMode)Enum.Parse(typeof(SEIDWorkingMode), readableString);
            }
            catch
            {
                return SEIDWorkingMode.UPWorkingMode;
            }
        }

        /// <summary>
        /// Compares with the exact enum name, case-sensitively, so it expects the output of
        /// GetWorkingMode. The separator is printed even when the default is returned.
        /// </summary>
        public static string GetServerSecurityConfig
            (string workingMode, IConsoleReader consoleReader)
        {
            WriteSeparator();

            if (!workingMode.Equals(SEIDWorkingMode.LDAPWorkingMode.ToString()))
                return DEFAULT_SECURITY_CONFIG;

            Console.WriteLine(ConfigureHelperLocalization.GetString(
                ConfigureHelperLocalization.Name.ConfiguringLdap));

            return GetServerLdapSecurityConfig(consoleReader);
        }

        /// <summary>
        /// Empty input is accepted and returned as an empty string.
        /// </summary>
        public static string GetLicenseToken(IConsoleReader consoleReader)
        {
            Console.WriteLine(ConfigureHelperLocalization.GetString(
                ConfigureHelperLocalization.Name.ConfiguringLicenseToken));

            return GetValue(
                ConfigureHelperLocalization.GetString(
                    ConfigureHelperLocalization.Name.LicenseToken),
                true, false, consoleReader);
        }

        /// <summary>
        /// An empty answer selects the default given by bYesIsDefaultAnswer.
        /// </summary>
        public static bool GetYesOrNoAnswer(string headerMessage, bool bYesIsDefaultAnswer, IConsoleReader consoleReader)
        {
            string strDefaultOptionMsg = (bYesIsDefaultAnswer)
                ? ConfigureHelperLocalization.GetString(ConfigureHelperLocalization.Name.YesOrNoDefaultYes)
                : ConfigureHelperLocalization.GetString(ConfigureHelperLocalization.Name.YesOrNoDefaultNo);

            Console.Write("{0} {1}: ", headerMessage, strDefaultOptionMsg);

            return UserAnsweredYes(consoleReader.ReadLine(), bYesIsDefaultAnswer);
        }

        /// <summary>
        /// Options are keyed by their 1-based number as text, so only those exact digits match.
        /// With three values, '2' returns the second value, while ' 2', '02' or the value's own
        /// text are rejected and the prompt repeats. The loop has no exit other than a matching
        /// answer.
        /// </summary>
        static string GetValidValue(
            string headerMessage, string message, IEnumerable<string> values, IConsoleReader consoleReader)
        {
            Dictionary<string, string> options = new Dictionary<string, string>();
            int optionIdx = 1;

            Console.WriteLine("{0}: ", headerMessage);

            foreach (string val in values)
            {
                Console.WriteLine("{0}. {1}", optionIdx, val);
                options.Add(optionIdx.ToString(), val);
                optionIdx++;
            }

            Console.Write(message + ": ");

            string result = null;
            while (!options.TryGetValue(consoleReader.ReadLine(), out result))
                Console.Write(
                    ConfigureHelperLocalization.GetString(ConfigureHelperLocalization.Name.InvalidOption) +
                    message + ": ");

            return result;
        }

        /// <summary>
        /// When allowEmptyValue is true, an empty first answer returns at once. A null answer does
        /// not count as empty there and enters the retry loop instead. Without allowEmptyValue,
        /// empty and null answers both re-prompt until non-empty text arrives. Input is not
        /// trimmed, so a single space is accepted.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static string GetValue(string message,
            bool allowEmptyValue, bool isPassword, IConsoleReader consoleReader)
        {
            Console.Write(message + ": ");

            string value = ReadLine(isPassword, consoleReader);

            if (allowEmptyValue && value != null && value == string.Empty)
                return string.Empty;

            while (string.IsNullOrEmpty(value))
            {
                Console.Write(
                    ConfigureHelperLocalization.GetString(ConfigureHelperLocalization.Name.InvalidValue) +
                    message + ": ");

                value = ReadLine(isPassword, consoleReader);
            }

            return value;
        }

        /// <summary>
        /// Matches exactly and case-sensitively at any argument position, so '--HELP' is not
        /// recognized.
        /// </summary>
        public static bool IsHelpArgument(string[] args)
        {
            string[] helpTags = { "--help", "-?", "help", "/?", "-h" };

            return IsArgumentPresent(args, helpTags);
        }

        public static bool IsShowEnterMessageArgumentPresent(string[] args)
        {
            string[] showEnterMessageTag = { "--showentermessage" };

            return IsArgumentPresent(args, showEnterMessageTag);
        }

        public static void WriteSeparator()
        {
            Console.WriteLine("\n------------\n");
        }

        /// <summary>
        /// Compares with the canonical name that GetCleanWorkingMode produces, and prints nothing.
        /// It reads the values without checking them, so it is meant to run after
        /// CheckCommonParameters has passed; a missing key arrives as null.
        /// </summary>
        public static string GetServerSecurityConfigFromParameters(
     ConfigureArgs args, string workingMode)
        {
            if (!workingMode.Equals("LDAPWorkingMode"))
                return DEFAULT_SECURITY_CONFIG;

            string LDAPserver = args.Get("LDAPserver");
            string LDAPport = args.Get("LDAPport");
            string LDAPdomain = args.Get("LDAPdomain");
            string LDAPuser = args.Get("LDAPuser");
            string LDAPpassword = args.Get("LDAPpassword");
            string LDAPServerType = GetCleanServerType(args.Get("LDAPservertype"));

            return BuildSecurityConfigString(LDAPServerType, LDAPserver,
                LDAPport, LDAPuser, LDAPpassword, LDAPdomain);
        }

        /// <summary>
        /// The password goes in unchanged here, while BuildSecurityConfigString passes it through
        /// CryptoServices.GetCipherPassword first.
        /// </summary>
        public static string BuildLDAPSecurityConfigString(string LDAPuser,
            string LDAPpassword)
        {
            LdapParameters ldapParameters =
                LdapParameters.CreateLdapParametersWithClearPassword(
                    LDAPuser, LDAPpassword);

            return ConvertLdapParameter.ToSecurityConfigString(
                ldapParameters);
        }

        /// <summary>
        /// Both callers shown pass type, server, port, user, password and domain in this order.
        /// Only the password is transformed before LdapParameters is built.
        /// </summary>
        public static string BuildSecurityConfigString(string LDAPServerType,
            string LDAPServer, string LDAPPort, string LDAPUser, string LDAPPassword,
            string LDAPDomain)
        {
            LdapParameters ldapParameters = new LdapParameters(
                LDAPServerType, LDAPServer, LDAPPort, LDAPUser,
                CryptoServices.GetCipherPassword(LDAPPassword), LDAPDomain);

            return ConvertLdapParameter.ToSecurityConfigString(ldapParameters);
        }

        /// <summary>
        /// Stops at the first failed check, and each check prints its own message. LDAP details are
        /// required only when the working mode is LDAP, in any letter case. For example,
        /// '--workingmode=ldapworkingmode' needs all six LDAP keys.
        /// </summary>
        public static bool CheckCommonParameters(ConfigureArgs args)
        {
            if (!CheckLanguage(args.Get("language")))
                return false;

            string workingMode = GetCleanWorkingMode(args.Get("workingmode"));

            if (workingMode == null)
                return false;

            return workingMode.Equals("LDAPWorkingMode",
                    StringComparison.InvariantCultureIgnoreCase) ?
                CheckLDAPServerParameters(args) : true;
        }

        /// <summary>
        /// A case-insensitive parse returns the canonical enum name, so 'ldapworkingmode' becomes
        /// 'LDAPWorkingMode'. Text the parse rejects prints a message and gives null.
        /// </summary>
        public static string GetCleanWorkingMode(string workingMode)
        {
            if (!CheckParameter("workingmode", workingMode))
                return null;

            try
            {
                return Enum.Parse(typeof(SEIDWorkingMode), workingMode, true)
                    .ToString();
            }
            catch
            {
                Console.WriteLine(ConfigureHelperLocalization.GetString(
                    ConfigureHelperLocalization.Name.InvalidWorkingModeConf, workingMode));
                return null;
            }
        }

        /// <summary>
        /// Null and empty both count as missing; whitespace alone counts as present.
        /// </summary>
        public static bool CheckParameter(string parameterName, string parameter)
        {
            if (!string.IsNullOrEmpty(parameter))
                return true;

            Console.WriteLine(ConfigureHelperLocalization.GetString(
                ConfigureHelperLocalization.Name.ParameterNotPresent, parameterName));

            return false;
        }

        /// <summary>
        /// Accepts 0 to 65535 inclusive. For example, '389' passes, while '-1', '70000' and
        /// non-numeric text fail with a message.
        /// </summary>
        public static bool CheckPort(string portStr)
        {
            int port;

            if (int.TryParse(portStr, out port) && port >= 0 && port <= 65535)
            {
                return true;
            }

            Console.WriteLine(ConfigureHelperLocalization.GetString(
                ConfigureHelperLocalization.Name.InvalidPortNumber, portStr));

            return false;
        }

        /// <summary>
        /// Only the port may be left empty, in which case '389' is used. The password is read
        /// through ConsoleUtils.ReadPassword, not the given reader. The prompts come in this order:
        /// server, port, domain, user, password, then type.
        /// </summary>
        static string GetServerLdapSecurityConfig(IConsoleReader consoleReader)
        {
            string LDAPserver = GetValue(
                ConfigureHelperLocalization.GetString(
                    ConfigureHelperLocalization.Name.LdapServer),
                false, false, consoleReader);

            string LDAPport = GetValue(
                ConfigureHelperLocalization.GetString(
                    ConfigureHelperLocalization.Name.LdapPort),
                true, false, consoleReader);

            if (string.IsNullOrEmpty(LDAPport))
                LDAPport = "389";

            string LDAPdomain = GetValue(
                ConfigureHelperLocalization.GetString(
                    ConfigureHelperLocalization.Name.LdapDomain),
                false, false, consoleReader);

            string LDAPuser = GetValue(
                ConfigureHelperLocalization.GetString(
                    ConfigureHelperLocalization.Name.LdapUser),
                false, false, consoleReader);

            string LDAPpassword = GetValue(
                ConfigureHelperLocalization.GetString(
                    ConfigureHelperLocalization.Name.LdapPassword),
                false, true, consoleReader);

            string LDAPServerType = GetValidValue(
                ConfigureHelperLocalization.GetString(
                    ConfigureHelperLocalization.Name.AvailableLdapTypes),
                    ConfigureHelperLocalization.GetString(
                        ConfigureHelperLocalization.Name.ChooseType),
                    new string[] { "ActiveDirectory", "LDAP" },
                    consoleReader);

            return BuildSecurityConfigString(LDAPServerType, LDAPserver,
                LDAPport, LDAPuser, LDAPpassword, LDAPdomain);
        }

        /// <summary>
        /// A blank answer returns the default. Otherwise the answer is lower-cased with the
        /// invariant culture, trimmed and compared exactly with each '|'-separated entry of the
        /// localized YesAnswers text. Anything not in that list returns false, even when yes is the
        /// default.
        /// </summary>
        static bool UserAnsweredYes(
            string answer, bool bYesIsDefaultAnswer)
        {
            if (string.IsNullOrEmpty(answer))
                return bYesIsDefaultAnswer;

            string[] yesAnswers = ConfigureHelperLocalization.GetString(
                ConfigureHelperLocalization.Name.YesAnswers).Split('|');

            string lowerCaseAnswer = answer.ToLowerInvariant().Trim();

            foreach (string yesAnswer in yesAnswers)
                if (yesAnswer == lowerCaseAnswer)
                    return true;

            return false;
        }

        /// <summary>
        /// Checks the server type first, because GetCleanServerType also rejects unknown types. The
        /// port only has to be non-empty here.
        /// </summary>
        static bool CheckLDAPServerParameters(ConfigureArgs args)
        {
            string LDAPServerType = GetCleanServerType(args.Get("LDAPservertype"));

            if (LDAPServerType == null)
                return false;

            if (!CheckParameter("LDAPserver", args.Get("LDAPserver")))
                return false;

            if (!CheckParameter("LDAPport", args.Get("LDAPport")))
                return false;

            if (!CheckParameter("LDAPdomain", args.Get("LDAPdomain")))
                return false;

            if (!CheckParameter("LDAPuser", args.Get("LDAPuser")))
                return false;

            return CheckParameter("LDAPpassword", args.Get("LDAPpassword"));
        }

        /// <summary>
        /// Matches case-insensitively and maps to the canonical names 'ActiveDirectory' or 'LDAP',
        /// the same strings the interactive menu offers.
        /// </summary>
        static string GetCleanServerType(string typeOfServer)
        {
            if (!CheckParameter("LDAPservertype", typeOfServer))
                return null;

            if (typeOfServer.Equals("activedirectory",
                StringComparison.InvariantCultureIgnoreCase))
            {
                return "ActiveDirectory";
            }

            if (typeOfServer.Equals("ldap",
                StringComparison.InvariantCultureIgnoreCase))
                return "LDAP";

            Console.WriteLine(ConfigureHelperLocalization.GetString(
                ConfigureHelperLocalization.Name.InvalidLdapType, typeOfServer));

            return null;
        }

        /// <summary>
        /// Compares the given text, ignoring case, with GetCultureId of each available culture
        /// entry. The check passes on the first match.
        /// </summary>
        static bool CheckLanguage(string language)
        {
            if (!CheckParameter("language", language))
                return false;

            List<string> cultureIDs = Localization.GetAvailableCultures();
            foreach (var cultureID in cultureIDs)
                if (Localization.GetCultureId(cultureID).ToLower()
                    .Equals(language.ToLower()))
                    return true;

            Console.WriteLine(ConfigureHelperLocalization.GetString(
                ConfigureHelperLocalization.Name.InvalidLanguage, language));

            return false;
        }

        /// <summary>
        /// Returns true at the first argument equal to any of the queried tags.
        /// </summary>
        static bool IsArgumentPresent(string[] realArgs, string[] queriedValues)
        {
            foreach (string realArg in realArgs)
            {
                foreach (string queriedValue in queriedValues)
                {
                    if (realArg == queriedValue)
                    {
                        return true; // Found the parameter
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// Passwords bypass the injected reader and go to ConsoleUtils.ReadPassword.
        /// </summary>
        static string ReadLine(bool isPassword, IConsoleReader consoleReader)
        {
            return isPassword ?
                ConsoleUtils.ReadPassword() : consoleReader.ReadLine();
        }
    }
}
