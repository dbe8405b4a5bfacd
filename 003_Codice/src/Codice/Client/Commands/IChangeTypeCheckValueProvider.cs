/*
 * Contract with one query that maps a ChangeTypes value to a default checked state as a boolean.
 */
using Codice.CM.Common;

namespace Codice.Client.Commands
{
    public interface IChangeTypeCheckValueProvider
    {
        bool GetDefaultCheckedValue(ChangeTypes changeTypes);
    }
}
