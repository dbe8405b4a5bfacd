/*
 * A hand-written ANTLR lexer: the runtime calls mTokens once per token. mTokens peeks at the next
 * character and hands off to a helper that consumes the token's characters and sets state.type,
 * plus the hidden channel for blanks and line breaks. The token types are QueryParser's constants.
 * An unknown character ends in NoViableAltException, and an unclosed string or a lone '!' ends in
 * MismatchedTokenException.
 */
using System;
using System.Collections.Generic;
using System.Text;

using Antlr.Runtime;

namespace Codice.Client.BaseCommands
{
    /// <summary>
    /// Splits a find query into the tokens that QueryParser reads: the keywords (in any case),
    /// identifiers, quoted strings, whole numbers, comparison operators, parentheses and colons.
    /// Blanks and line breaks go to the hidden channel.
    /// </summary>
    [CLSCompliant(false)]
    public class QueryLexer : Lexer
    {
        public QueryLexer(ICharStream input)
            : base(input, new RecognizerSharedState())
        {
        }

        public override void mTokens()
        {
            // LA(1) only peeks. Every branch below consumes at least one character before it sets
            // state.type, so each call moves the input forward.
            int c = input.LA(1);

            // Line breaks are tested before general whitespace, which also matches \r and \n, so
            // they become NL rather than WS; "\r\n\n" lexes as one NL token.
            if (c == '\r' || c == '\n')
            {
                ConsumeWhile(IsNewLine);
                SetHidden(QueryParser.NL);
                return;
            }

            if (char.IsWhiteSpace((char)c))
            {
                // IsBlank stops at a line break, so "  \n" lexes as WS followed by NL.
                ConsumeWhile(IsBlank);
                SetHidden(QueryParser.WS);
                return;
            }

            switch (c)
            {
                case '(':
                    MatchSingle(QueryParser.LPAREN);
                    return;
                case ')':
                    MatchSingle(QueryParser.RPAREN);
                    return;
                case ':':
                    MatchSingle(QueryParser.COLON);
                    return;
                case '\'':
                case '"':
                    MatchString(c);
                    return;
                case '=':
                case '!':
                case '<':
                case '>':
                    MatchOperator(c);
                    return;
            }

            // Only plain digits are read, with no sign or decimal point: "-1" fails at '-', and
            // "1.5" gives LONG "1" and then fails at '.'.
            if (IsDigit(c))
            {
                ConsumeWhile(IsDigit);
                state.type = QueryParser.LONG;
                return;
            }

            // Dots are allowed after the first character, so "item.name" is one ID. A keyword must
            // match the whole run: "ORDER" is ORDER, but "orders" or "order.x" is ID.
            if (IsIdStart(c))
            {
                string text = ConsumeWhile(IsIdPart);
                state.type = GetKeywordOrId(text);
                return;
            }

            // Any other character, such as '-', ',' or a lone '.', ends here; Recover runs before
            // the exception propagates.
            NoViableAltException nvae = new NoViableAltException(string.Empty, 0, 0, input);
            Recover(nvae);
            throw nvae;
        }

        void MatchSingle(int type)
        {
            input.Consume();
            state.type = type;
        }

        /// <summary>
        /// A quoted string runs to the next quote of the same kind; the parser drops the quotes.
        /// </summary>
        void MatchString(int quote)
        {
            // Consumes the opening quote. The other kind of quote is plain text inside, so "it's"
            // lexes as one STRING, and there is no escape for the same quote.
            input.Consume();

            while (input.LA(1) != quote)
            {
                // End of input before the closing quote: the exception names the quote that was
                // expected.
                if (input.LA(1) == CharStreamConstants.EndOfFile)
                {
                    MismatchedTokenException mte = new MismatchedTokenException(quote, input);
                    throw mte;
                }

                input.Consume();
            }

            // The closing quote is consumed too, so the token text keeps both quotes.
            input.Consume();
            state.type = QueryParser.STRING;
        }

        /// <summary>
        /// =, !=, &lt;&gt;, &lt;, &lt;=, &gt; and &gt;=.
        /// </summary>
        void MatchOperator(int first)
        {
            input.Consume();

            int next = input.LA(1);

            // Traces: "<=" and ">=" take the '=', "<>" takes the '>', and "==" is not joined, so
            // it lexes as two '=' OPERATOR tokens. A '!' not followed by '=' throws.
            if (next == '=' && first != '=')
                input.Consume();
            else if (first == '<' && next == '>')
                input.Consume();
            else if (first == '!')
                throw new MismatchedTokenException('=', input);

            state.type = QueryParser.OPERATOR;
        }

        /// <summary>
        /// Checks EndOfFile before the predicate so it stops at the end of input. It returns the
        /// consumed text, which only the identifier branch uses.
        /// </summary>
        string ConsumeWhile(Func<int, bool> accepts)
        {
            StringBuilder text = new StringBuilder();

            while (input.LA(1) != CharStreamConstants.EndOfFile && accepts(input.LA(1)))
            {
                text.Append((char)input.LA(1));
                input.Consume();
            }

            return text.ToString();
        }

        void SetHidden(int type)
        {
            state.type = type;
            state.channel = TokenChannels.Hidden;
        }

        static int GetKeywordOrId(string text)
        {
            int keyword;
            if (mKeywords.TryGetValue(text, out keyword))
                return keyword;

            return QueryParser.ID;
        }

        static bool IsNewLine(int c)
        {
            return c == '\r' || c == '\n';
        }

        static bool IsBlank(int c)
        {
            return !IsNewLine(c) && char.IsWhiteSpace((char)c);
        }

        static bool IsDigit(int c)
        {
            return c >= '0' && c <= '9';
        }

        static bool IsIdStart(int c)
        {
            return char.IsLetter((char)c) || c == '_';
        }

        static bool IsIdPart(int c)
        {
            return IsIdStart(c) || IsDigit(c) || c == '.';
        }

        /// <summary>
        /// OrdinalIgnoreCase makes keywords match in any case. The table is static and shared by
        /// every lexer instance, and is only read here.
        /// </summary>
        static readonly Dictionary<string, int> mKeywords =
            new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase)
            {
                { "and", QueryParser.AND },
                { "or", QueryParser.OR },
                { "not", QueryParser.NOT },
                { "find", QueryParser.FIND },
                { "where", QueryParser.WHERE },
                { "like", QueryParser.LIKE },
                { "between", QueryParser.BETWEEN },
                { "on", QueryParser.ON },
                { "repository", QueryParser.REPOSITORY },
                { "repositories", QueryParser.REPOSITORIES },
                { "order", QueryParser.ORDER },
                { "by", QueryParser.BY },
                { "asc", QueryParser.ASC },
                { "desc", QueryParser.DESC },
                { "limit", QueryParser.LIMIT },
                { "offset", QueryParser.OFFSET }
            };
    }
}
