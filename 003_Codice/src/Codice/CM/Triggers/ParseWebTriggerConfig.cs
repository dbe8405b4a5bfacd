/*
 * Parses a curl-like command line into a WebTriggerConfig. It takes exactly one positional
 * absolute http/https URL plus the flags -X METHOD, -H "Name: value", --json, --no-wait,
 * --signing-secret value and --var "key:value". Fields are split on spaces and tabs and may be
 * wrapped in single or double quotes with backslash escapes. TryParse pulls fields one at a time
 * from a shrinking span through TryReadNextField. An unknown flag, missing value, bad method,
 * malformed key/value, second URL, empty quoted field or unclosed quote makes the whole parse fail
 * with config set to null. The HTTP method defaults to POST when no -X is given.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Text;

namespace Codice.CM.Triggers
{
    public static class ParseWebTriggerConfig
    {
        public static bool TryParse(ReadOnlySpan<char> input, out WebTriggerConfig config)
        {
            config = new WebTriggerConfig();
            ReadOnlySpan<char> remaining = input;

            while (true)
            {
                if (!TryReadNextField(ref remaining, out ReadOnlySpan<char> field))
                {
                    if (!remaining.IsEmpty ||
                        string.IsNullOrEmpty(config.Url) ||
                        !IsValidUrl(config.Url))
                    {
                        config = null;
                        return false;
                    }

                    if (config.HttpMethod == null)
                        config.HttpMethod = HttpMethod.Post;

                    return true;
                }

                // field is never empty here: unquoted fields start with a non-blank character and
                // empty quoted fields are rejected. Any field not starting with '-' is taken as
                // the URL, including a quoted one.
                if (field[0] != '-')
                {
                    if (config.Url != null)
                    {
                        config = null;
                        return false;
                    }

                    config.Url = field.ToString();
                    continue;
                }

                // The two boolean flags take no value and may be repeated.
                if (System.MemoryExtensions.Equals(
                        field, FLAG_JSON, StringComparison.Ordinal))
                {
                    config.JsonInput = true;
                    continue;
                }

                if (System.MemoryExtensions.Equals(
                        field, FLAG_NO_WAIT, StringComparison.Ordinal))
                {
                    config.FireAndForget = true;
                    continue;
                }

                // All remaining flags need a value, and it is read before the flag name is
                // checked. The value may itself start with '-', as in `--signing-secret -abc`.
                if (!TryReadNextField(ref remaining, out ReadOnlySpan<char> value))
                {
                    config = null;
                    return false;
                }

                if (System.MemoryExtensions.Equals(
                        field, FLAG_HTTP_METHOD, StringComparison.Ordinal))
                {
                    if (!TryParseHttpMethod(value, out HttpMethod method))
                    {
                        config = null;
                        return false;
                    }

                    // A later -X replaces an earlier one; --signing-secret works the same way.
                    config.HttpMethod = method;
                    continue;
                }

                if (System.MemoryExtensions.Equals(
                        field, FLAG_SIGNING_SECRET, StringComparison.Ordinal))
                {
                    config.SigningSecret = value.ToString();
                    continue;
                }

                if (System.MemoryExtensions.Equals(
                        field, FLAG_HEADER, StringComparison.Ordinal))
                {
                    // Headers may have an empty value ("X-Empty:"), while --var requires one. The
                    // split is at the first ':', so "A: b:c" gives ("A", "b:c").
                    if (!TryReadKeyValueField(value, true, out KeyValuePair<string, string> header))
                    {
                        config = null;
                        return false;
                    }

                    config.Headers.Add(header);
                    continue;
                }

                if (System.MemoryExtensions.Equals(
                        field, FLAG_VAR, StringComparison.Ordinal))
                {
                    if (!TryReadKeyValueField(value, false, out KeyValuePair<string, string> variable))
                    {
                        config = null;
                        return false;
                    }

                    config.Variables.Add(variable);
                    continue;
                }

                // Any other flag is unknown and fails the parse.
                break;
            }

            config = null;
            return false;
        }

        static bool IsValidUrl(string url)
        {
            if (!Uri.TryCreate(url, UriKind.Absolute, out Uri uri))
                return false;

            return uri.Scheme == Uri.UriSchemeHttp ||
                   uri.Scheme == Uri.UriSchemeHttps;
        }

        /// <summary>
        /// An unquoted field runs to the next space or tab and leaves that delimiter for the next
        /// call to skip. A quoted field runs to the next unescaped copy of its opening quote, and
        /// text right after the closing quote, as in `"a"b`, becomes the next field "b". remaining
        /// is only reassigned on success.
        /// </summary>
        static bool TryReadNextField(ref ReadOnlySpan<char> remaining, out ReadOnlySpan<char> field)
        {
            ConsumeWhitespaces(ref remaining);

            if (remaining.IsEmpty)
            {
                field = default;
                return false;
            }

            char first = remaining[0];

            if (first != SINGLE_QUOTE && first != DOUBLE_QUOTE)
            {
                int delimiter = remaining.IndexOfAny(SPACE, TAB);
                if (delimiter < 0)
                {
                    field = remaining;
                    remaining = default;
                    return true;
                }

                field = remaining.Slice(0, delimiter);
                remaining = remaining.Slice(delimiter);
                return true;
            }

            StringBuilder unescape = null;
            int start = 1;

            for (int i = 1; i < remaining.Length; i++)
            {
                char c = remaining[i];

                // Only \\, \' and \" are escapes, for example `\"` becomes `"`, while `\n` stays
                // as two characters, and so does a backslash that ends the input.
                if (c == BACKSLASH && i + 1 < remaining.Length)
                {
                    // Backslashes, single quotes and double quotes can be
                    // escaped with a backslash; any other backslash is
                    // kept literally
                    char next = remaining[i + 1];
                    if (next != BACKSLASH &&
                        next != SINGLE_QUOTE &&
                        next != DOUBLE_QUOTE)
                        continue;

                    // The builder is only allocated once the first escape appears. It receives the
                    // text since the last escape and then the escaped character, and start moves
                    // past both characters.
                    unescape ??= new StringBuilder(remaining.Length);
                    unescape.Append(remaining.Slice(start, i - start));
                    unescape.Append(next);
                    i++;
                    start = i + 1;
                    continue;
                }

                // Only the opening quote character closes the field, so in "it's" the apostrophe
                // is literal.
                if (c != first)
                    continue;

                // An empty quoted field such as "" is treated as invalid.
                if (i == 1)
                {
                    field = default;
                    return false;
                }

                // Without escapes the field is sliced straight from the input: for `"ab"` the
                // closing quote is at i = 3, giving Slice(1, 2) = "ab". With escapes the tail is
                // appended and the string is viewed as a span.
                field = (unescape != null) ?
                    unescape.Append(remaining.Slice(start, i - start)).ToString() :
                    remaining.Slice(start, i - 1);

                remaining = remaining.Slice(i + 1);
                return true;
            }

            field = default;
            return false;
        }

        /// <summary>
        /// Only spaces and tabs are skipped; other whitespace such as a newline becomes part of a
        /// field.
        /// </summary>
        static void ConsumeWhitespaces(ref ReadOnlySpan<char> remaining)
        {
            int index = 0;

            for (; index < remaining.Length; index++)
            {
                char c = remaining[index];
                if (c != SPACE && c != TAB)
                    break;
            }

            remaining = remaining.Slice(index);
        }

        /// <summary>
        /// Matching ignores case, so "get" and "GET" both work; any method other than these six
        /// fails.
        /// </summary>
        static bool TryParseHttpMethod(ReadOnlySpan<char> field, out HttpMethod method)
        {
            if (System.MemoryExtensions.Equals(field, HTTP_GET, StringComparison.OrdinalIgnoreCase))
            {
                method = HttpMethod.Get;
                return true;
            }

            if (System.MemoryExtensions.Equals(field, HTTP_POST, StringComparison.OrdinalIgnoreCase))
            {
                method = HttpMethod.Post;
                return true;
            }

            if (System.MemoryExtensions.Equals(field, HTTP_PUT, StringComparison.OrdinalIgnoreCase))
            {
                method = HttpMethod.Put;
                return true;
            }

            if (System.MemoryExtensions.Equals(field, HTTP_DELETE, StringComparison.OrdinalIgnoreCase))
            {
                method = HttpMethod.Delete;
                return true;
            }

            if (System.MemoryExtensions.Equals(field, HTTP_PATCH, StringComparison.OrdinalIgnoreCase))
            {
                method = HttpMethod.Patch;
                return true;
            }

            if (System.MemoryExtensions.Equals(field, HTTP_HEAD, StringComparison.OrdinalIgnoreCase))
            {
                method = HttpMethod.Head;
                return true;
            }

            method = null;
            return false;
        }

        /// <summary>
        /// Key and value are trimmed of spaces and tabs and an empty key is always rejected. For
        /// example, "Authorization:  Bearer x " gives ("Authorization", "Bearer x").
        /// </summary>
        static bool TryReadKeyValueField(ReadOnlySpan<char> field, bool allowEmptyValue, out KeyValuePair<string, string> keyValuePair)
        {
            int separatorPos = field.IndexOf(FIELD_VALUE_SEPARATOR);

            if (separatorPos < 0)
            {
                keyValuePair = default;
                return false;
            }

            ReadOnlySpan<char> key = TrimWhitespaces(field.Slice(0, separatorPos));

            if (key.IsEmpty)
            {
                keyValuePair = default;
                return false;
            }

            ReadOnlySpan<char> value = TrimWhitespaces(field.Slice(separatorPos + 1));

            if (!allowEmptyValue && value.IsEmpty)
            {
                keyValuePair = default;
                return false;
            }

            keyValuePair = new KeyValuePair<string, string>(key.ToString(), value.ToString());
            return true;
        }

        /// <summary>
        /// A span made only of blanks comes back empty, which TryReadKeyValueField then treats as
        /// an empty key or value.
        /// </summary>
        static ReadOnlySpan<char> TrimWhitespaces(ReadOnlySpan<char> span)
        {
            int start = 0;
            while (start < span.Length && (span[start] == SPACE || span[start] == TAB))
                start++;

            int end = span.Length;
            while (end > start && (span[end - 1] == SPACE || span[end - 1] == TAB))
                end--;

            return span.Slice(start, end - start);
        }

        const char SPACE = ' ';
        const char TAB = '\t';
        const char SINGLE_QUOTE = '\'';
        const char DOUBLE_QUOTE = '"';
        const char BACKSLASH = '\\';
        const char FIELD_VALUE_SEPARATOR = ':';

        const string HTTP_GET = "GET";
        const string HTTP_POST = "POST";
        const string HTTP_PUT = "PUT";
        const string HTTP_DELETE = "DELETE";
        const string HTTP_PATCH = "PATCH";
        const string HTTP_HEAD = "HEAD";

        /// <summary>
        /// Flags are compared ordinally and case-sensitively, so "--JSON" counts as unknown.
        /// </summary>
        const string FLAG_HTTP_METHOD = "-X";
        const string FLAG_HEADER = "-H";
        const string FLAG_JSON = "--json";
        const string FLAG_NO_WAIT = "--no-wait";
        const string FLAG_SIGNING_SECRET = "--signing-secret";
        const string FLAG_VAR = "--var";
    }
}
