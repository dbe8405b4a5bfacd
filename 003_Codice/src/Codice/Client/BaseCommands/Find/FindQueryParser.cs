/*
 * Turns a find query string into a Query. Read lexes and parses the text with the ANTLR-generated
 * QueryLexer and QueryParser. Parse then runs semantic analysis on that result with the given date
 * format and organization resolver, so analysis only happens after the syntax check has passed.
 */
using Antlr.Runtime;
using Codice.CM.Common;

namespace Codice.Client.BaseCommands.Find
{
    public static class FindQueryParser
    {
        public static Query Parse(
            string query, string customDateFormat, IUnityOrgResolver unityOrgResolver)
        {
            Query result = Read(query);
            QuerySemanticManager.DoSemanticAnalysis(result, query, customDateFormat, unityOrgResolver);
            return result;
        }

        public static Query Read(string stringQuery)
        {
            ICharStream input = new ANTLRStringStream(stringQuery);
            QueryLexer lexer = new QueryLexer(input);
            CommonTokenStream tokens = new CommonTokenStream(lexer);
            QueryParser parser = new QueryParser(tokens);

            Query query = null;
            try
            {
                query = parser.query();
                // The parser gathers syntax errors as text instead of throwing, and any non-empty
                // text becomes a FIND_PARSER_ERROR carrying it.
                if (parser.Errors != string.Empty)
                {
                    throw new CmException("FIND_PARSER_ERROR", parser.Errors);
                }
                return query;
            }
            catch (System.NullReferenceException)
            {
                // Only exceptions raised while parsing reach this handler; semantic analysis in
                // Parse runs outside it.
                throw new CmException("FIND_PARSER_NULL_ERROR");
            }
        }
    }
}
