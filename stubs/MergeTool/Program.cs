// STAND-IN: the program that the default text merge tool runs (DiffMergeToolConfig: the
// executable of GetPlasticGuiExecutableName() with TXT_MERGE_ARGS), a window program that is not
// part of this project:
//   xmerge -b=<base> -s=<source> -d=<destination> -a -r=<result> -i=<comparison method> ...
// merges the three files through Automatic3WayMerge into the result file and exits 0; where the
// contributors' changes conflict it writes no result and exits 1, as it has no window to resolve
// them in. The other arguments are taken and not used.
using System.Collections.Generic;

using Codice.CM.Client.Differences;
using Codice.CM.Client.Differences.Merge;

namespace Stubs.MergeTool
{
    static class Program
    {
        static int Main(string[] args)
        {
            Dictionary<string, string> values = new Dictionary<string, string>();

            foreach (string arg in args)
            {
                int equals = arg.IndexOf('=');

                if (equals < 0)
                    values[arg] = string.Empty;
                else
                    values[arg.Substring(0, equals)] = arg.Substring(equals + 1);
            }

            if (args.Length == 0 || args[0] != "xmerge" || !values.ContainsKey("-a"))
                return 1;

            ComparisonMethodTypes comparisonMethod;
            ComparisonMethod.TryGetTypeFromString(values["-i"], out comparisonMethod);

            bool merged = Automatic3WayMerge.Merge(
                values["-b"], values["-s"], values["-d"], values["-r"], comparisonMethod);

            return merged ? 0 : 1;
        }
    }
}
