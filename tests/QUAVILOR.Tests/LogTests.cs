/*
 * Checks Log's line format by pointing its base path at a fresh temp folder for each test and
 * reading the day's file back through ServiceTests.ReadLog.
 */
using System;
using System.IO;
using Xunit;

namespace SNOWDROP.QUAVILOR.Tests
{
    public class LogTests : IDisposable
    {
        private readonly string _base = Path.Combine(Path.GetTempPath(), "hoteltv-log-" + Guid.NewGuid().ToString("N"));

        public LogTests()
        {
            // logbasepath is static, so each test sets it again. This works only because test
            // parallelization is disabled for the assembly.
            Log.logbasepath = _base;
        }

        public void Dispose()
        {
            Directory.Delete(_base, true);
        }

        [Fact]
        public void WritesANumberedLineToTheDaysFile()
        {
            Log.WriteLine("START ", "php.exe 42");

            // Fields are framed by ┃: a timestamp, an eight-digit counter, then each argument as
            // given, with its trailing space kept.
            Assert.Matches(@"^┃\d{4}-\d\d-\d\d \d\d-\d\d-\d\d┃\d{8}┃START ┃php.exe 42┃$", ServiceTests.ReadLog(_base).Trim());
        }

        [Fact]
        public void SplitsArraysAndLinesIntoFieldsAndWritesNull()
        {
            // Nested arrays are flattened, null becomes (null), CRLF splits one argument into two
            // fields, and "" leaves an empty field.
            Log.WriteLine("a", new object[] { "b", new[] { "c", null } }, "d\r\ne", "");
            Log.WriteLine(null);
            Log.WriteLine();

            string[] lines = ServiceTests.ReadLog(_base).Trim().Split('\n');
            Assert.Equal(3, lines.Length);
            Assert.EndsWith("┃a┃b┃c┃(null)┃d┃e┃┃", lines[0]);
            Assert.EndsWith("┃(null)┃", lines[1]);
            Assert.EndsWith("┃(null)┃", lines[2]);
            // The third field is the counter; three calls raise it by two from the first line to
            // the last.
            int first = int.Parse(lines[0].Split('┃')[2]);
            Assert.Equal(first + 2, int.Parse(lines[2].Split('┃')[2]));
        }
    }
}
