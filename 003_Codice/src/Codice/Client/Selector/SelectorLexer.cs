/*
 * Each mTokens call picks one rule from the next one or two characters, consumes the whole token
 * and sets state.type, adding the hidden channel for WS and COMMENT, for the base Lexer to build a
 * token from. The order of the checks settles overlaps between rules. mbSkipHidden, set through
 * SkipHidden before lexing, decides in SetHidden whether hidden tokens are dropped.
 */
using System;
using System.Collections.Generic;
using System.Text;

using Antlr.Runtime;

namespace Codice.Client.Selector
{
    /// <summary>
    /// Splits selector text into the tokens that SelectorParser reads: the keywords (in any case),
    /// quoted names, whole numbers and identifiers. Blanks and line breaks (WS) and "//" comments
    /// (COMMENT) are skipped, or handed on in the hidden channel after SkipHidden(false), so that
    /// the text can be rebuilt from the tokens.
    /// </summary>
    [CLSCompliant(false)]
    public class SelectorLexer : Lexer
    {
        public SelectorLexer(ICharStream input)
            : base(input, new RecognizerSharedState())
        {
        }

        public void SkipHidden(bool bSkipHidden)
        {
            mbSkipHidden = bSkipHidden;
        }

        public override void mTokens()
        {
            int c = input.LA(1);

            if (char.IsWhiteSpace((char)c))
            {
                ConsumeWhile(IsWhiteSpace);
                SetHidden(SelectorParser.WS);
                return;
            }

            // Two slashes open a comment that runs to the line end and leaves the line break for
            // the next WS token; a lone slash falls through to the error below.
            if (c == '/' && input.LA(2) == '/')
            {
                ConsumeWhile(IsNotNewLine);
                SetHidden(SelectorParser.COMMENT);
                return;
            }

            // Either quote kind opens a NAME, and only the same kind closes it.
            if (c == '"' || c == '\'')
            {
                MatchName(c);
                return;
            }

            // Only ASCII digits start an INT, and identifiers can't start with a digit, so "12ab"
            // lexes as INT 12 followed by ID ab.
            if (IsDigit(c))
            {
                ConsumeWhile(IsDigit);
                state.type = SelectorParser.INT;
                return;
            }

            // The whole identifier is looked up ignoring case: "Branch" and "BRANCH" give BRANCH,
            // while "branch1" stays ID.
            if (IsIdStart(c))
            {
                string text = ConsumeWhile(IsIdPart);
                state.type = GetKeywordOrId(text);
                return;
            }

            // Any other character, such as '-', has no rule; Recover gets the exception before it
            // is thrown to the caller.
            NoViableAltException nvae = new NoViableAltException(string.Empty, 0, 0, input);
            Recover(nvae);
            throw nvae;
        }

        /// <summary>
        /// A name runs to the next quote of the same kind; the parser drops the quotes.
        /// </summary>
        void MatchName(int quote)
        {
            // Consumes the opening quote; the closing one is consumed after the loop, so the token
            // text keeps both quotes.
            input.Consume();

            while (input.LA(1) != quote)
            {
                if (input.LA(1) == CharStreamConstants.EndOfFile)
                    throw new MismatchedTokenException(quote, input);

                input.Consume();
            }

            input.Consume();
            state.type = SelectorParser.NAME;
        }

        void SetHidden(int type)
        {
            // Skip() discards the token so the parser never gets it; otherwise the token keeps its
            // type on the hidden channel and its text stays in the stream.
            if (mbSkipHidden)
            {
                Skip();
                return;
            }

            state.type = type;
            state.channel = TokenChannels.Hidden;
        }

        string ConsumeWhile(Func<int, bool> accepts)
        {
            StringBuilder text = new StringBuilder();

            // The EndOfFile test keeps -1 out of accepts; IsNotNewLine would accept -1, so without
            // the test a comment on the last line would never end.
            while (input.LA(1) != CharStreamConstants.EndOfFile && accepts(input.LA(1)))
            {
                text.Append((char)input.LA(1));
                input.Consume();
            }

            return text.ToString();
        }

        static int GetKeywordOrId(string text)
        {
            int keyword;
            if (mKeywords.TryGetValue(text, out keyword))
                return keyword;

            return SelectorParser.ID;
        }

        static bool IsWhiteSpace(int c)
        {
            return char.IsWhiteSpace((char)c);
        }

        static bool IsNotNewLine(int c)
        {
            return c != '\r' && c != '\n';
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
            return IsIdStart(c) || IsDigit(c);
        }

        bool mbSkipHidden = true;

        /// <summary>
        /// Short forms such as "br", "lb" and "co" have token types of their own, separate from the
        /// long forms.
        /// </summary>
        static readonly Dictionary<string, int> mKeywords =
            new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase)
            {
                { "repository", SelectorParser.REPOSITORY },
                { "rep", SelectorParser.REP },
                { "mount", SelectorParser.MOUNT },
                { "root", SelectorParser.ROOT },
                { "path", SelectorParser.PATH },
                { "norecursive", SelectorParser.NORECURSIVE },
                { "branch", SelectorParser.BRANCH },
                { "br", SelectorParser.BR },
                { "smartbranch", SelectorParser.SMARTBRANCH },
                { "branchpertask", SelectorParser.BRANCHPERTASK },
                { "baseline", SelectorParser.BASELINE },
                { "revno", SelectorParser.REVNO },
                { "changeset", SelectorParser.CHANGESET },
                { "label", SelectorParser.LABEL },
                { "lb", SelectorParser.LB },
                { "shelve", SelectorParser.SHELVE },
                { "sh", SelectorParser.SH },
                { "checkout", SelectorParser.CHECKOUT },
                { "co", SelectorParser.CO },
                { "cutinheritance", SelectorParser.CUTINHERITANCE }
            };
    }
}
