/*
 * Exercises three utilities on their own: Runner feeding text to a child process's input, the
 * round trip of URL escaping, and reading keyed sections from a translation text file.
 */
using System;
using System.Collections.Generic;
using System.IO;

using Codice.Utils;
using Xunit;

namespace Codice.Tests.Utils
{
    public class UtilsTests
    {
        public enum TestKey
        {
            First,
            Second
        }

        [Fact]
        public void InputIsSentToACommandRunWithoutCapturedOutput()
        {
            string dir = Directory.CreateTempSubdirectory().FullName;
            string file = Path.Combine(dir, "in.txt");

            // cat copies its input into the file, so the file's content shows that the input
            // reached the command.
            Runner runner = new Runner(
                new string[] { "sh", "-c", "cat>" + file }, dir, true, "hello");
            runner.Run();

            Assert.Equal(0, runner.ExitCode);
            Assert.Equal("hello", File.ReadAllText(file));
        }

        [Fact]
        public void AnEscapedUrlWithAPercentSequenceUnescapesToItself()
        {
            // %2C must come back as written, not decoded to a comma.
            string url = "path=a%2Cb c";

            Assert.Equal(url, URLUtils.Get().UnEscapeUrl(URLUtils.Get().EscapeUrl(url)));
        }

        [Fact]
        public void HeaderLinesBeforeTheFirstKeyAreDiscarded()
        {
            string file = Path.Combine(Directory.CreateTempSubdirectory().FullName, "t.en.txt");
            // Sections start at == Key == lines; the first line comes before any key.
            File.WriteAllText(file, "a header line\n== First ==\none\n== Second ==\ntwo\n");

            Dictionary<TestKey, string> texts =
                LocalizationTranslator<TestKey>.FromTxt.GetTranslationsFromFile(file, false);

            Assert.Equal("one", texts[TestKey.First]);
            Assert.Equal("two", texts[TestKey.Second]);
        }
    }
}
