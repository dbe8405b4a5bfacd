using System;

namespace Codice.Client.BaseCommands
{
    /// <summary>
    /// Splits a "path value" configuration line into its rule and its value.
    /// </summary>
    public interface IPathValueLineParser<T>
    {
        bool TryParseLine(ReadOnlySpan<char> line, out RuleValuePair<T> result);
    }
}
