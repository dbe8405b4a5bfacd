/////////////////////////////////////////////////////////////////////////
//
// SwitchSelector
//
//  Class used to switch changeset numbers and/or repserver by their
//  equivalents
//
//  For instance, having the switch rule:
//    cs:2=cs:300
//  Is able to create a selector :
//    rep:mydefaultrep@tcp:localhost:8085
//    path:c:\project
//    cs:300
//  From:
//    rep:mydefaultrep@tcp:localhost:8085
//    path:c:\project
//    cs:2
//
////////////////////////////////////////////////////////////////////////

using System.Collections;
using System.IO;

using Antlr.Runtime;
using Antlr.Runtime.Tree;

using Codice.CM.Common.Selectors;
using Codice.Client.Selector;

namespace Codice.CM.WorkspaceServer
{
    /// <summary>
    /// Keeps the parser, its syntax tree and the filtering token stream from one parse, so Switch
    /// can walk the same tree again later.
    /// </summary>
    public class SwitchSelector
    {
        SelectorParser mParser;
        CommonTree mTree;
        TokenStreamWithHiddenTokens mTokenStreamWithHiddenTokens;

        /// <summary>
        /// Parsing runs in the constructor, so a malformed selector makes construction throw; the
        /// reader is closed in either case.
        /// </summary>
        public SwitchSelector(string selector)
        {
            StringReader stringReader = new StringReader(selector);

            try
            {
                ParseSelector(stringReader);
            }
            finally
            {
                stringReader.Close();
            }
        }

        public WorkspaceSelector GetSelector()
        {
            if (mParser == null)
                return null;

            return mParser.mWorkspaceSelector;
        }

        /// <summary>
        /// Each call builds a new node stream over the stored tree, so Switch can run several times
        /// with different rule tables. The walker reads the same filtered token stream used for
        /// parsing and returns the rebuilt selector text with the rules applied.
        /// </summary>
        public string Switch(Hashtable switchRules)
        {
            ITreeNodeStream input = new CommonTreeNodeStream(
                mParser.TreeAdaptor,
                mTree);

            SelectorTreeWalker selectorTreeWalker = new SelectorTreeWalker(input);
            selectorTreeWalker.SetFilter(mTokenStreamWithHiddenTokens);
            selectorTreeWalker.SetReplacements(switchRules);

            selectorTreeWalker.selector();
            return selectorTreeWalker.GetText();
        }

        void ParseSelector(TextReader reader)
        {
            ICharStream charStream = new ANTLRReaderStream(reader);

            SelectorLexer lexer = new SelectorLexer(charStream);
            // The lexer keeps hidden tokens in the stream instead of dropping them; the wrapper
            // below decides which token types to hide.
            lexer.SkipHidden(false);

            CommonTokenStream tokens = new CommonTokenStream(lexer);

            mTokenStreamWithHiddenTokens = new TokenStreamWithHiddenTokens(tokens);
            // The parser reads through the wrapper, so these two token types never reach the
            // grammar rules.
            mTokenStreamWithHiddenTokens.Hide(30);
            mTokenStreamWithHiddenTokens.Hide(11);

            mParser = new SelectorParser(mTokenStreamWithHiddenTokens);

            // The tree is kept so that Switch can replay it.
            mTree = mParser.selector().Tree;

            // The parser collects its errors as text, and any non-empty text becomes an exception
            // that aborts construction.
            if (mParser.Errors != string.Empty)
                throw new System.Exception(mParser.Errors);
        }
    }
}
