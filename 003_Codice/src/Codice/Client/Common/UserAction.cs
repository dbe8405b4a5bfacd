/*
 * Four possible outcomes: do nothing, shelve, warn or fail.
 */
namespace Codice.Client.Common
{
    public enum UserAction
    {
        None,
        Shelve,
        Warn,
        Fail
    }
}
