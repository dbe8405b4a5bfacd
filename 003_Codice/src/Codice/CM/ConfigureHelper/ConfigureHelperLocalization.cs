/*
 * Turns a message key into display text for the configuration helper. GetString asks
 * GetTranslation, which on the server reads a built-in English or Spanish dictionary held by the
 * lazily created TranslatorForServer. Elsewhere it reads a LocalizationTranslator loaded from the
 * configurehelper file and cached in mTranslator. An empty or missing translation falls back to
 * the key's name, and the formatting overload then fills any {0} placeholder. The shared static
 * state is mIsServer, set by InitForServer, and mLanguage, set by SetLanguage, which also drops
 * the cached file translator.
 */
using System.Collections.Generic;
using System.Reflection;

using Codice.Utils;
using System;
using Codice.LogWrapper;

namespace Codice.CM.ConfigureHelper
{
    public static class ConfigureHelperLocalization
    {
        /// <summary>
        /// Message keys with fixed explicit values from 0 to 47. When no text exists for a key,
        /// GetString returns the member name itself, so renaming a member changes that fallback
        /// text; for example, a missing YesAnswers shows as "YesAnswers".
        /// </summary>
        [ObfuscationAttribute(Exclude = true)]
        public enum Name
        {
            ConfiguringLanguage = 0,
            ChooseLanguage = 1,
            YesAnswers = 2,
            YesOrNoDefaultYes = 3,
            YesOrNoDefaultNo = 4,
            ConfiguringEdition = 5,
            ChooseEdition = 6,
            ConfiguringWorkingMode = 7,
            ChooseWorkingMode = 8,
            NameWorkingMode = 9,
            NameIdWorkingMode = 10,
            AdWorkingMode = 11,
            LdapWorkingMode = 12,
            UpWorkingMode = 13,
            SSOWorkingMode = 14,
            ConfiguringLdap = 15,
            ConfiguringSaml = 16,
            ConfiguringUp = 17,
            ConfiguringLicenseToken = 18,
            LicenseToken = 19,
            UpUserName = 20,
            UpPassword = 21,
            LdapServer = 22,
            LdapPort = 23,
            LdapDomain = 24,
            LdapUser = 25,
            LdapPassword = 26,
            MsgError = 27,
            AvailableLdapTypes = 28,
            ChooseType = 29,
            InvalidOption = 30,
            InvalidValue = 31,
            InvalidParameter = 32,
            InvalidLanguage = 33,
            InvalidWorkingModeConf = 34,
            InvalidLdapType = 35,
            ParameterNotPresent = 36,
            NoPortInRemotingFile = 37,
            InvalidPortNumber = 38,
            OIDCWorkingMode = 39,            
            SamlWorkingMode = 40,
            SamlIdPMetadata = 41,
            SamlIssuer = 42,
            SamlSignInUrl = 43,
            SamlGraphApiTenantId = 44,
            SamlAbsoluteSessionValidityInDays = 45,
            SamlGraphApiClientId = 46,
            SamlGraphApiClientSecret = 47
        }

        /// <summary>
        /// Switches every later lookup to the built-in dictionaries. GetTranslation tests mIsServer
        /// on each call, so it does not matter whether the file translator was built earlier. Only
        /// this method writes the flag, and it never sets it back to false.
        /// </summary>
        public static void InitForServer()
        {
            mIsServer = true;
        }

        /// <summary>
        /// Stores the culture and clears mTranslator, so the next client lookup loads the file for
        /// the new language. The server translator is not cleared: TranslatorForServer reads
        /// mLanguage once, when Get first builds it. On the server, SetLanguage must therefore come
        /// before the first GetString to take effect.
        /// </summary>
        public static void SetLanguage(string language)
        {
            mLanguage = language;
            mTranslator = null;
        }

        /// <summary>
        /// Looks up the template through the single-argument overload, then fills it with
        /// String.Format. Example: GetString(Name.InvalidPortNumber, 70000) in English gives
        /// "Invalid port number: 70000". Extra arguments are ignored, but a template holding {0}
        /// with no arguments throws FormatException.
        /// </summary>
        public static string GetString(Name name, params object[] args)
        {
            return String.Format(GetString(name), args);
        }

        /// <summary>
        /// Null and empty both count as missing. The server path's string.Empty for an unknown key
        /// and a null or empty result from the file translator therefore both end in the key's
        /// name, e.g. "SSOWorkingMode".
        /// </summary>
        public static string GetString(Name name)
        {
            string translation = GetTranslation(name);
            return string.IsNullOrEmpty(translation) ? name.ToString() : translation;
        }

        /// <summary>
        /// mIsServer is read on every call, so the choice of source follows InitForServer at once;
        /// the client path passes the fixed file name and the current mLanguage.
        /// </summary>
        static string GetTranslation(Name name)
        {
            if (mIsServer)
                return TranslatorForServer.Get().Translate(name);

            return GetTranslator(sFileName, mLanguage).Translate(name);
        }

        /// <summary>
        /// Builds the translator only when mTranslator is null, so fileName and culture matter only
        /// for the first call after start-up or after SetLanguage. Later calls return the cached
        /// object whatever arguments they pass.
        /// </summary>
        static LocalizationTranslator<Name> GetTranslator(string fileName, string culture)
        {
            if (mTranslator == null)
            {
                mTranslator = LocalizationTranslator<Name>
                    .BuildFromLocalizationFile(fileName, culture);
            }

            return mTranslator;
        }

        /// <summary>
        /// Base name of the localization file handed to BuildFromLocalizationFile.
        /// </summary>
        const string sFileName = "configurehelper";

        /// <summary>
        /// Null until SetLanguage runs; TranslatorForServer maps null, like any culture other than
        /// "es", to English.
        /// </summary>
        static string mLanguage = null;

        /// <summary>
        /// False by default, so lookups use the localization file until InitForServer is called.
        /// </summary>
        static bool mIsServer = false;

        /// <summary>
        /// Holds a dictionary of built-in server texts, chosen once from mLanguage when the single
        /// instance is created.
        /// </summary>
        class TranslatorForServer
        {
            /// <summary>
            /// Creates the instance on first use and returns the same one afterwards, so its
            /// dictionary keeps the language it was built with.
            /// </summary>
            internal static TranslatorForServer Get()
            {
                if (mTranslatorForServer == null)
                    mTranslatorForServer = new TranslatorForServer();
                return mTranslatorForServer;
            }

            /// <summary>
            /// An unknown key gives string.Empty rather than null or an exception, which lets
            /// GetString fall back to the key's name.
            /// </summary>
            internal string Translate(Name name)
            {
                string translation;
                if (!mTranslations.TryGetValue(name, out translation))
                    return string.Empty;

                return translation;
            }

            TranslatorForServer()
            {
                // The switch compares strings exactly and case-sensitively, so only "es" selects
                // Spanish; "ES", "es-ES" and null all go to the default branch.
                switch (mLanguage)
                {
                    case LANGUAGE_EN:
                        mTranslations = GetEnglishTranslations();
                        break;
                    case LANGUAGE_ES:
                        mTranslations = GetSpanishTranslations();
                        break;
                    default:
                        // Default language is English
                        mTranslations = GetEnglishTranslations();
                        break;
                }
            }

            /// <summary>
            /// Dictionary.Add throws ArgumentException on a repeated key, so each key may be added
            /// only once. The set covers 46 of the 48 keys: SSOWorkingMode and OIDCWorkingMode have
            /// no entry here or in the Spanish set, so their text is the member name.
            /// </summary>
            static Dictionary<Name, string> GetEnglishTranslations()
            {
                Dictionary<Name, string> translations = new Dictionary<Name, string>();

                // Insertion order has no effect on lookups, since the dictionary is read by key
                // only.
                translations.Add(
                    Name.ConfiguringLanguage,
                    "Configuring language. These are the available languages");

                translations.Add(
                    Name.ChooseLanguage,
                    "Choose a language (type a number)");

                // One string holding the accepted answer forms, separated by |.
                translations.Add(
                    Name.YesAnswers,
                    "yes|y");

                // The capital letter marks the default answer: Y here, N in YesOrNoDefaultNo.
                translations.Add(
                    Name.YesOrNoDefaultYes,
                    "[Y/n]");

                translations.Add(
                    Name.YesOrNoDefaultNo,
                    "[y/N]");

                translations.Add(
                    Name.ConfiguringEdition,
                    "Unity VCS comes in two editions: Enterprise for big teams who demand high scalability and Team for groups up to 15 developers. You can learn more about editions in vcs-editions.example");

                translations.Add(
                    Name.ChooseEdition,
                    "Choose the edition you want to install (type a number)");

                translations.Add(
                    Name.ConfiguringWorkingMode,
                    "Select the users authentication mode. These are the available modes");

                translations.Add(
                    Name.ChooseWorkingMode,
                    "Choose a mode (type a number)");

                translations.Add(
                    Name.NameWorkingMode,
                    "Name");

                translations.Add(
                    Name.NameIdWorkingMode,
                    "Name + ID");

                translations.Add(
                    Name.AdWorkingMode,
                    "Active Directory");

                translations.Add(
                    Name.LdapWorkingMode,
                    "LDAP");

                translations.Add(
                    Name.UpWorkingMode,
                    "User and password");

                translations.Add(
                        Name.ConfiguringLdap,
                        "Configuring LDAP connection...");

                translations.Add(
                        Name.ConfiguringSaml,
                        "Configuring SAML connection...");

                translations.Add(
                        Name.ConfiguringUp,
                        "Configure your credentials:");

                translations.Add(
                        Name.ConfiguringLicenseToken,
                        "Configure autorenewal for subscription licenses:");

                translations.Add(
                    Name.LicenseToken,
                    "License token [Press ENTER to skip]");

                translations.Add(
                    Name.UpUserName,
                    "Username");

                translations.Add(
                    Name.UpPassword,
                    "Password");

                translations.Add(
                    Name.LdapServer,
                    "LDAP server");

                // The bracketed 389 is only part of the prompt text; it is the standard LDAP port.
                translations.Add(
                    Name.LdapPort,
                    "LDAP port [389]");

                translations.Add(
                    Name.LdapDomain,
                    "LDAP domain");

                translations.Add(
                    Name.LdapUser,
                    "LDAP user");

                translations.Add(
                    Name.LdapPassword,
                    "LDAP password");

                // MsgError, InvalidOption and InvalidValue end with a space, which keeps any text
                // appended after them separated.
                translations.Add(
                    Name.MsgError,
                    "Error: ");

                translations.Add(
                    Name.AvailableLdapTypes,
                    "Available type of LDAP servers");

                translations.Add(
                    Name.ChooseType,
                    "Type of server (type a number)");

                translations.Add(
                    Name.InvalidOption,
                    "Invalid option. ");

                translations.Add(
                    Name.InvalidValue,
                    "Invalid value. ");

                // Entries containing {0} need one argument, passed through the formatting
                // GetString overload.
                translations.Add(
                    Name.InvalidParameter,
                    "Invalid parameter: {0}");

                translations.Add(
                    Name.InvalidLanguage,
                    "Invalid language: {0}");

                translations.Add(
                    Name.InvalidWorkingModeConf,
                    "Invalid working mode: {0}");

                translations.Add(
                    Name.InvalidLdapType,
                    "Invalid LDAP server type: {0}");

                translations.Add(
                    Name.ParameterNotPresent,
                    "Parameter {0} is not present or is not valid");

                translations.Add(
                    Name.NoPortInRemotingFile,
                    "There is no port specified in the remoting configuration file");

                translations.Add(
                    Name.InvalidPortNumber,
                    "Invalid port number: {0}");

                translations.Add(
                    Name.SamlWorkingMode,
                    "SAML");

                translations.Add(
                    Name.SamlIdPMetadata,
                    "SAML Authentication - IdP metadata (federation metadata document)");

                translations.Add(
                    Name.SamlIssuer,
                    "SAML Authentication - Application (client) Id");

                translations.Add(
                    Name.SamlSignInUrl,
                    "SAML Authentication - Sign-in URL (SAML-P sign-on endpoint)");

                // The bracketed 14 is likewise only prompt text.
                translations.Add(
                    Name.SamlAbsoluteSessionValidityInDays,
                    "SAML Authentication - Absolute session validity in days [14]");

                // ClientId is added before TenantId here, the reverse of the enum order and the
                // Spanish order; lookups are unaffected.
                translations.Add(
                    Name.SamlGraphApiClientId,
                    "Graph API - Application registration client Id");

                translations.Add(
                    Name.SamlGraphApiTenantId,
                    "Graph API - Application registration tenant Id");

                translations.Add(
                    Name.SamlGraphApiClientSecret,
                    "Graph API - Application registration client secret");

                return translations;
            }

            /// <summary>
            /// Mirrors the English set key for key, so both dictionaries hold the same 46 keys. A
            /// key added to only one of them shows its member name in the other language.
            /// </summary>
            static Dictionary<Name, string> GetSpanishTranslations()
            {
                Dictionary<Name, string> translations = new Dictionary<Name, string>();

                translations.Add(
                    Name.ConfiguringLanguage,
                    "Configurando el idioma. Éstos son los idiomas disponibles");

                translations.Add(
                    Name.ChooseLanguage,
                    "Seleccione un idioma (teclee un número)");

                // The Spanish accepted answers, in the same |-separated form as the English
                // "yes|y".
                translations.Add(
                    Name.YesAnswers,
                    "si|s");

                // S is the Spanish default yes, matching the capital Y in the English [Y/n].
                translations.Add(
                    Name.YesOrNoDefaultYes,
                    "[S/n]");

                translations.Add(
                    Name.YesOrNoDefaultNo,
                    "[s/N]");

                translations.Add(
                    Name.ConfiguringEdition,
                    "Unity VCS tiene dos ediciones: Enterprise para equipos grandes que necesitan escalabilidad, y Team para grupos de hasta 15 desarrolladores. Puede obtener más información acerca de las ediciones en vcs-editions.example");

                translations.Add(
                    Name.ChooseEdition,
                    "Seleccione la edición a instalar (type a number)");

                translations.Add(
                    Name.ConfiguringWorkingMode,
                    "Configurando el modo de seguridad/usuarios. Éstos son los modos disponibles");

                translations.Add(
                    Name.ChooseWorkingMode,
                    "Seleccione un modo (teclee un número)");

                translations.Add(
                    Name.NameWorkingMode,
                    "Nombre");

                translations.Add(
                    Name.NameIdWorkingMode,
                    "Nombre + ID");

                translations.Add(
                    Name.AdWorkingMode,
                    "Active Directory");

                translations.Add(
                    Name.LdapWorkingMode,
                    "LDAP");

                translations.Add(
                    Name.UpWorkingMode,
                    "Usuario y contraseña");

                translations.Add(
                    Name.ConfiguringLdap,
                    "Configurando la conexión con LDAP ...");

                translations.Add(
                    Name.ConfiguringSaml,
                    "Configurando la conexión con SAML ...");

                translations.Add(
                    Name.ConfiguringUp,
                    "Configure sus credenciales:");

                translations.Add(
                    Name.ConfiguringLicenseToken,
                    "Configurando autorenovación para licencias de suscripción");

                translations.Add(
                    Name.LicenseToken,
                    "Token de licencia [Pulse ENTER para omitir]");

                translations.Add(
                    Name.UpUserName,
                    "Usuario");

                translations.Add(
                    Name.UpPassword,
                    "Constraseña");

                translations.Add(
                    Name.LdapServer,
                    "Servidor LDAP");

                translations.Add(
                    Name.LdapPort,
                    "Puerto LDAP [389]");

                translations.Add(
                    Name.LdapDomain,
                    "Dominio LDAP");

                translations.Add(
                    Name.LdapUser,
                    "Nombre de usuario LDAP");

                translations.Add(
                    Name.LdapPassword,
                    "Contraseña LDAP");

                translations.Add(
                    Name.MsgError,
                    "Error: ");

                translations.Add(
                    Name.AvailableLdapTypes,
                    "Tipos de servidor LDAP disponibles");

                translations.Add(
                    Name.ChooseType,
                    "Seleccione su tipo de servidor (teclee un número)");

                translations.Add(
                    Name.InvalidOption,
                    "Opción no válida. ");

                translations.Add(
                    Name.InvalidValue,
                    "Valor no válido. ");

                translations.Add(
                    Name.InvalidParameter,
                    "Parámetro no válido: {0}");

                translations.Add(
                    Name.InvalidLanguage,
                    "Idioma no válido: {0}");

                translations.Add(
                    Name.InvalidWorkingModeConf,
                    "Modo de seguridad/usuarios no válido: {0}");

                translations.Add(
                    Name.InvalidLdapType,
                    "Tipo de servidor LDAP no válido: {0}");

                translations.Add(
                    Name.ParameterNotPresent,
                    "El parámetro {0} no se ha especificado o no es válido");

                translations.Add(
                    Name.NoPortInRemotingFile,
                    "No hay ningún puerto especificado en el fichero de configuración de remoting");

                translations.Add(
                    Name.InvalidPortNumber,
                    "Número de puerto no válido: {0}");

                translations.Add(
                    Name.SamlWorkingMode,
                    "SAML");

                translations.Add(
                    Name.SamlIdPMetadata,
                    "Autenticación SAML - IdP metadatos (documento de metadatos de federación)");

                translations.Add(
                    Name.SamlIssuer,
                    "Autenticación SAML - Id. de aplicación (cliente)");

                translations.Add(
                    Name.SamlSignInUrl,
                    "Autenticación SAML - URL de inicio de sesión (Punto de conexión de inicio de sesión de SAML-P)");

                translations.Add(
                    Name.SamlAbsoluteSessionValidityInDays,
                    "Autenticación SAML - Duración absoluta de la sesión en días [14]");

                translations.Add(
                    Name.SamlGraphApiTenantId,
                    "Graph API - Id. de directorio (inquilino) del registro de aplicación");

                translations.Add(
                    Name.SamlGraphApiClientId,
                    "Graph API - Id. de cliente del registro de aplicación");

                translations.Add(
                    Name.SamlGraphApiClientSecret,
                    "Graph API - Secreto de cliente del registro de aplicación");

                return translations;
            }

            /// <summary>
            /// Culture codes compared against mLanguage in the constructor; any other value counts
            /// as English.
            /// </summary>
            const string LANGUAGE_EN = "en";
            const string LANGUAGE_ES = "es";

            /// <summary>
            /// The single shared instance, created by Get and never cleared.
            /// </summary>
            static TranslatorForServer mTranslatorForServer;
            /// <summary>
            /// Built once in the constructor from mLanguage and only read afterwards.
            /// </summary>
            Dictionary<Name, string> mTranslations;
        }

        /// <summary>
        /// Cached file translator for the client path. Null means the next lookup builds it, and
        /// SetLanguage forces this by resetting the field.
        /// </summary>
        static LocalizationTranslator<Name> mTranslator;
    }
}
