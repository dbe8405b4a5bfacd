// Stand-in: thrown by RemoteConnection when the remote refuses the credentials.
namespace LibGit2Sharp
{
    public class InvalidCredentialsException : LibGit2SharpException
    {
        public InvalidCredentialsException(string message, System.Exception inner)
            : base(message, inner)
        {
        }
    }
}
