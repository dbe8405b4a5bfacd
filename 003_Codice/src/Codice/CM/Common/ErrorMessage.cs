/*
 * Pairs a path with an error text; UpdatePath can later replace the path, while the error text
 * stays as set in the constructor.
 */
using Codice.CM.Common;

namespace Codice.CM.Common
{
    public class ErrorMessage
    {
        public string Path { get { return mPath; } }
        public string Error { get { return mError; } }

        public ErrorMessage(string path, string error)
        {
            mPath = path;
            mError = error;
        }

        public void UpdatePath(string path)
        {
            mPath = path;
        }

        string mPath;
        string mError;

    }
}
