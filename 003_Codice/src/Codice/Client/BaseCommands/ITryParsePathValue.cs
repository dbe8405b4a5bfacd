using System;

namespace Codice.Client.BaseCommands
{
    /// <summary>
    /// Parses the value part of a "path value" configuration line.
    /// </summary>
    public interface ITryParsePathValue<T>
    {
        bool TryParse(ReadOnlySpan<char> valueSpan, out T value);
    }
}
