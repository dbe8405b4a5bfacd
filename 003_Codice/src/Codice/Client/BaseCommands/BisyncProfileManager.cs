/*
 * Keeps one username and password per URL in the bisync.conf configuration file, with the password
 * stored ciphered through CryptoServices. Add writes the entry as "user:cipheredPassword" under
 * the URL and saves the file. GetFromURL splits the entry at ':' and deciphers the second part.
 * Clear overwrites the entry with an empty string, which GetFromURL then treats as no credentials.
 */
using System;

using Codice.Utils;

namespace Codice.Client.BaseCommands
{
    public class BisyncCredentials
    {
        public BisyncCredentials(
            string username,
            string password)
        {
            mUserName = username;
            mPassword = password;
        }

        public string Username { get { return mUserName; } }

        public string Password { get { return mPassword; } }

        string mUserName;
        string mPassword;
    }

    public class BisyncProfileManager
    {
        public BisyncCredentials GetFromURL(string url)
        {
            string entry = ConfigurationManager.GetEntry(CONFIG_FILE, url);
            // A missing entry, or one emptied by Clear, gives credentials with empty username and
            // password rather than null.
            if (string.IsNullOrEmpty(entry))
                return new BisyncCredentials(String.Empty, String.Empty);

            string[] aux = entry.Split(':');
            string user = aux[0];
            string password = CryptoServices.GetClearPassword(aux[1]);
            return new BisyncCredentials(user, password);
        }

        public void Add(string url, string username, string password)
        {
            string value = string.Format("{0}:{1}",
                username, CryptoServices.GetCipherPassword(password));

            ConfigurationManager.SetEntry(CONFIG_FILE, url, value);
            // Saving right after SetEntry writes the change to disk at once, not at some later
            // save.
            ConfigurationManager.Save(CONFIG_FILE);
        }

        public void Clear(string url)
        {
            ConfigurationManager.SetEntry(CONFIG_FILE, url, string.Empty);
            ConfigurationManager.Save(CONFIG_FILE);
        }

        const string CONFIG_FILE = "bisync.conf";
    }
}
