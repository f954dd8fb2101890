/*
 * Checks ChannelManagerHelper's file-backed behavior and backup's directive parser. Each test gets
 * a fresh temp folder ending in a separator, made in the constructor and deleted with its contents
 * in Dispose. Counters, config and logs therefore start empty every time.
 */
using System;
using System.Collections;
using System.IO;
using Library;
using Xunit;

namespace Manifest.Tests
{
    // ChannelManagerHelper on a folder of each test's own, and backup.cs's directive reader.
    public class LibraryTests : IDisposable
    {
        /// <summary>
        /// The trailing separator matters because the tests join paths by plain concatenation, as
        /// in folder + "cm-config.xml".
        /// </summary>
        readonly string folder = Path.Combine(Path.GetTempPath(), "library-" + Guid.NewGuid().ToString("N")) + Path.DirectorySeparatorChar;
        readonly ChannelManagerHelper helper;

        public LibraryTests()
        {
            Directory.CreateDirectory(folder);
            helper = new ChannelManagerHelper("Tests", "test.log", folder);
        }

        public void Dispose()
        {
            Directory.Delete(folder, true);
        }

        [Fact]
        public void CounterAndSettingsAreKeptInTheConfigFile()
        {
            // The counter starts empty, so the first GetNextID gives 000001. GetID(false) then
            // reads the current value, 000002, without advancing it.
            Assert.Equal("000001", helper.GetNextID());
            Assert.Equal("000002", helper.GetNextID());
            Assert.Equal("000002", helper.GetID(false));
            Assert.Equal("000002", helper.GetID(false));
            Assert.Contains("<fieldvalue>000002</fieldvalue>", File.ReadAllText(folder + "cm-config.xml"));
            // A second helper on the same folder, given without its trailing separator, reads the
            // same cm-config.xml and continues at 000003, so the counter lives in the file rather
            // than in the instance.
            Assert.Equal("000003", new ChannelManagerHelper("Tests", "test.log", folder.TrimEnd(Path.DirectorySeparatorChar)).GetNextID());
            // An unset key reads back as ***.
            Assert.Equal("***", helper.getConfigValue("colour"));
            helper.setConfigValue("colour", "blue");
            Assert.Equal("blue", helper.getConfigValue("colour"));
        }

        [Fact]
        public void InfileRecordIsFixedWidthAndNamedByTheNextID()
        {
            Directory.CreateDirectory(folder + "interface");
            helper.writeInfile("OK", "hello");
            helper.writeInfile("ACCEPTED-LONG", "hi");

            // Record layout as traced here: a 9-digit ID plus a space, then at offset 30 three
            // 10-wide fields (cm-put, the status, and the message length, 005 for hello), then 40
            // blanks, then the message padded to 200, for 300 characters in all.
            string first = File.ReadAllText(folder + "interface/in-cm-put-000001.txt").TrimEnd('\r', '\n');
            Assert.Equal(300, first.Length);
            Assert.StartsWith("000000001 ", first);
            Assert.Equal("cm-put    OK        005       ", first.Substring(30, 30));
            Assert.Equal(new string(' ', 40) + "hello".PadRight(200), first.Substring(60));
            string second = File.ReadAllText(folder + "interface/in-cm-put-000002.txt");
            Assert.Equal("000000002 ", second.Substring(0, 10));
            // A status longer than 10 characters is cut to ACCEPTED-L, and hi gives the length
            // 002.
            Assert.Equal("ACCEPTED-L002       ", second.Substring(40, 20));
        }

        [Fact]
        public void SiteDataIsReadFromKeyValueLinesAndEmptyOrRepeatedFilesGiveFalse()
        {
            Directory.CreateDirectory(folder + "External");
            string site = folder + "External/satin-site-id.txt";
            // Keys and values are trimmed and the line without = is skipped, which leaves two
            // entries.
            File.WriteAllText(site, " site name = Harbour View \nsite email=desk@site.example\nno pair here\n");
            Hashtable data = new Hashtable();
            Assert.True(helper.getSiteData(data));
            Assert.Equal(2, data.Count);
            Assert.Equal("Harbour View", data["site name"]);
            Assert.Equal("desk@site.example", data["site email"]);

            // An empty file and a file that repeats a key both make getSiteData return false.
            File.WriteAllText(site, "");
            Assert.False(helper.getSiteData(new Hashtable()));
            File.WriteAllText(site, "a=1\na=2\n");
            Assert.False(helper.getSiteData(new Hashtable()));
        }

        [Fact]
        public void NegativeLevelGoesToErrorTxtAndTheUnsentMailSetsLastError()
        {
            helper.WriteLog("plain line");
            // Only the negative-level line reaches error.txt. The default level shows as [0], and
            // logging goes on after the alert.
            helper.WriteLog("broken", -2);
            helper.WriteLog("after the alert");

            string log = File.ReadAllText(folder + "log/test.log");
            Assert.Contains("Tests! [0] plain line", log);
            Assert.Contains("Tests! [-2] broken", log);
            Assert.Contains("after the alert", log);
            string errors = File.ReadAllText(folder + "log/error.txt");
            Assert.Contains("[-2] broken", errors);
            Assert.DoesNotContain("plain line", errors);
            Assert.NotEqual("***", helper.getConfigValue("LastError"));
        }

        [Fact]
        public void GetCommandReadsEachDirectiveWithItsNestedParameterThenEof()
        {
            string text = "#SECTION(main (x86))\n#get(c:\\app\\a.dll)";

            // getCommand consumes text through ref. It returns the next directive with its name
            // uppercased and its parenthesised parameter with nested parentheses kept, and #EOF
            // once nothing is left.
            backup.Command section = backup.getCommand(ref text);
            Assert.Equal("#SECTION", section.command);
            Assert.Equal(backup.Directives.Section, section.directive);
            Assert.Equal("main (x86)", section.parameters);
            backup.Command get = backup.getCommand(ref text);
            Assert.Equal("#GET", get.command);
            Assert.Equal(backup.Directives.Get, get.directive);
            Assert.Equal("c:\\app\\a.dll", get.parameters);
            Assert.Equal("#EOF", backup.getCommand(ref text).command);
        }
    }
}
