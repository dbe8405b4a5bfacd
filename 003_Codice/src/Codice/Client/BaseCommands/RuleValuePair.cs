/*
 * Pairs a rule text with the value it maps to; Empty holds an empty rule and the default of T.
 */
using Codice.Client.BaseCommands;

namespace Codice.Client.BaseCommands
{
    public struct RuleValuePair<T>
    {
        public readonly string Rule;
        public readonly T Value;

        public RuleValuePair(string rule, T value)
        {
            Rule = rule;
            Value = value;
        }

        public static readonly RuleValuePair<T> Empty =
            new RuleValuePair<T>(string.Empty, default(T));
    }
}
