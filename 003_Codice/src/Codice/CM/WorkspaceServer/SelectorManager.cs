/*
 * Runs selector text through the ANTLR lexer and parser and returns the WorkspaceSelector that the
 * parser builds.
 */
using Antlr.Runtime;

using Codice.CM.Common.Selectors;
using Codice.Client.Selector;

namespace Codice.CM.WorkspaceServer
{
    /// <summary>
    /// Parses selector text
    /// </summary>
    public class SelectorManager
    {
        public static WorkspaceSelector ParseSelector(string selector)
        {
            ICharStream stream = new ANTLRStringStream(selector);
            SelectorLexer lexer = new SelectorLexer(stream);
            ITokenStream tokenStream = new CommonTokenStream(lexer);
            SelectorParser selectorParser = new SelectorParser(tokenStream);
            selectorParser.selector();
            WorkspaceSelector result = selectorParser.mWorkspaceSelector;
            // Parser errors are collected in a string, and any non-empty one is thrown as a plain
            // Exception, so a partly built selector never reaches the caller.
            if (selectorParser.Errors != string.Empty)
                throw new System.Exception(selectorParser.Errors);
            return result;
        }
    }
}
