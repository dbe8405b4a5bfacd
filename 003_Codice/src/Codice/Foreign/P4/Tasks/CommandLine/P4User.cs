/*
 * Pairs a Perforce user name with its password as an immutable value.
 */
namespace Codice.Foreign.P4.Tasks.CommandLine
{
    public class P4User
    {
        public readonly string User;
        public readonly string Password;

        public P4User(string user, string password)
        {
            User = user;
            Password = password;
        }
    }
}
