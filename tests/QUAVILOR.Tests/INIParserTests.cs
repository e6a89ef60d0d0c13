/*
 * Checks INIParser against a temp file that each test writes first. It covers reading values with
 * surrounding spaces and quotes removed, comment lines and section headers, defaults for a missing
 * section, key or file, and writing back so that untouched lines stay byte for byte while new keys
 * and sections are appended.
 */
using System;
using System.IO;
using Xunit;

namespace SNOWDROP.QUAVILOR.Tests
{
    public class INIParserTests : IDisposable
    {
        /// <summary>
        /// xUnit builds a new instance for each test, so every test gets its own empty temp file,
        /// and Dispose deletes it.
        /// </summary>
        private readonly string _path = Path.GetTempFileName();

        public void Dispose()
        {
            File.Delete(_path);
        }

        [Fact]
        public void ReadsChangesAndSavesKeepingUntouchedLines()
        {
            // The space after the BIN value and the indented EXEC line check that keys and values
            // are trimmed on read, while the raw lines come back unchanged when the file is
            // written.
            File.WriteAllText(_path, "; hotel\n[GLOBALSETTING]\nBIN = htdocs\\bin \nTIME=1\n\n[App1]\n  EXEC = php.exe\n");
            var parser = new INIParser(_path);

            Assert.Equal("htdocs\\bin", parser.GetPrivateProfileString("GLOBALSETTING", "BIN", null));
            Assert.True(parser.WritePrivateProfileString("GLOBALSETTING", "TIME", "5"));
            // PHP goes into a section that already exists and ends the file, and App2 is a new
            // section; the expected text puts the key after the section's last line and the new
            // section at the end.
            Assert.True(parser.WritePrivateProfileString("App1", "PHP", "epgupdate.php"));
            Assert.True(parser.WritePrivateProfileString("App2", "EXEC", "dtvtuner.exe"));
            Assert.True(parser.WriteToFile());

            // Line endings are normalized, so the check holds whether the file is written with
            // \r\n or \n.
            Assert.Equal("; hotel\n[GLOBALSETTING]\nBIN = htdocs\\bin \nTIME=5\n\n[App1]\n  EXEC = php.exe\nPHP=epgupdate.php\n[App2]\nEXEC=dtvtuner.exe\n",
                File.ReadAllText(_path).Replace("\r\n", "\n"));
            Assert.Equal("dtvtuner.exe", new INIParser(_path).GetPrivateProfileString("App2", "EXEC", null));
        }

        [Fact]
        public void ParsesCommentsOpenHeadersAndQuotes()
        {
            // "[Open" has no closing bracket yet still names a section. ";A" at the start of a
            // line is a comment, but " ;B" after a space is read as a key named ";B".
            File.WriteAllText(_path, "[Open\n;A=comment\n ;B=key\nC=\"quoted\"\nD='single'\nE=\"\"\n");
            var parser = new INIParser(_path);

            Assert.Equal("none", parser.GetPrivateProfileString("Open", ";A", "none"));
            Assert.Equal("key", parser.GetPrivateProfileString("Open", ";B", "none"));
            Assert.Equal("quoted", parser.GetPrivateProfileString("Open", "C", null));
            Assert.Equal("single", parser.GetPrivateProfileString("Open", "D", null));
            // Empty quotes give an empty string rather than the default.
            Assert.Equal("", parser.GetPrivateProfileString("Open", "E", null));
        }

        [Fact]
        public void GivesDefaultsForWhatIsMissing()
        {
            File.WriteAllText(_path, "[App1]\nEXEC=php.exe\n");
            var parser = new INIParser(_path);

            Assert.Equal("none", parser.GetPrivateProfileString("App2", "EXEC", "none"));
            Assert.Equal("none", parser.GetPrivateProfileString("App1", "PHP", "none"));
            // A missing file makes ParseFile return false, and the next assert shows that the
            // values read earlier are dropped.
            Assert.False(parser.ParseFile(_path + ".missing"));
            Assert.Equal("none", parser.GetPrivateProfileString("App1", "EXEC", "none"));
        }
    }
}
