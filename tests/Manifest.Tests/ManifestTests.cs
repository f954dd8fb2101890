/*
 * Runs Manifest.exe as a child process against a list file and checks what it leaves on disk, in
 * its log and error files, and on standard output. Each test owns a temp root holding lan (the
 * source= folder), target (where listed files live) and work (the path= folder for log, backup,
 * config and zips). List lines are pipe-separated key=value records naming file, folder, storage
 * and one check. An optional in-process web server answers for the web= host and records which
 * paths were requested.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Xunit;

namespace Manifest.Tests
{
    // Manifest.exe run as a process, on files each test makes in a folder of its own.
    public class ManifestTests : IDisposable
    {
        /// <summary>
        /// GUID naming keeps parallel tests apart, and Dispose removes the whole tree.
        /// </summary>
        readonly string root = Path.Combine(Path.GetTempPath(), "manifest-" + Guid.NewGuid().ToString("N"));
        readonly string lan, target, work;

        public ManifestTests()
        {
            // lan and work get a trailing separator because tests concatenate file names onto
            // them, while target is always used through Path.Combine.
            lan = Dir("lan") + Path.DirectorySeparatorChar;
            target = Dir("target");
            work = Dir("work") + Path.DirectorySeparatorChar;
        }

        public void Dispose()
        {
            Directory.Delete(root, true);
        }

        string Dir(string name)
        {
            return Directory.CreateDirectory(Path.Combine(root, name)).FullName;
        }

        string Target(string file)
        {
            return File.ReadAllText(Path.Combine(target, file));
        }

        string Line(string file, string check, string storage = null)
        {
            // storage defaults to the file's own name and names the web file or zip to fetch from.
            // check is one condition such as size=, version= or min-date=.
            return "file=" + file + "|folder=" + target + "|storage=" + (storage ?? file) + "|" + check;
        }

        string List(params string[] lines)
        {
            string list = Path.Combine(root, "list.txt");
            File.WriteAllLines(list, lines);
            return list;
        }

        string Run(string list, string web = "127.0.0.1:9", string registry = null, bool withSource = true, bool withPath = true)
        {
            string exe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Manifest.exe");
            if (!withPath) // Manifest.exe runs from work, which then is its folder for the log, settings and zips
                foreach (string name in new[] { "Library.dll", "Manifest.exe" })
                    File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, name), exe = work + name);
            string args = "\"list=" + list + "\"" + (withSource ? " \"source=" + lan + "\"" : "") + " web=" + web + (withPath ? " \"path=" + work + "\"" : "");
            // Under Mono the executable is started through the mono command, with its path as the
            // first argument.
            bool mono = Type.GetType("Mono.Runtime") != null;
            ProcessStartInfo start = new ProcessStartInfo(mono ? "mono" : exe, mono ? "\"" + exe + "\" " + args : args)
            {
                WorkingDirectory = work,
                UseShellExecute = false,
                RedirectStandardOutput = true
            };
            // MONO_IOMAP=all has Mono match paths case-insensitively and accept backslashes.
            // MONO_REGISTRY_PATH sends registry reads to the folder that Service built.
            start.EnvironmentVariables["MONO_IOMAP"] = "all";
            if (registry != null) start.EnvironmentVariables["MONO_REGISTRY_PATH"] = registry;
            using (Process process = Process.Start(start))
            {
                // Output is read to the end before waiting, so a full pipe cannot block the child.
                // A nonzero exit fails the test with the output as its message.
                string output = process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                Assert.True(process.ExitCode == 0, output);
                return output;
            }
        }

        [Fact]
        public void LanFolderReplacesFailingAndMissingFilesAndKeepsPassingOnes()
        {
            // Traced with size=5: a.txt (old, 3 bytes) fails and is replaced, with old moved to
            // backup. b.txt (kept!, 5 bytes) passes and stays, with no backup. c.txt is absent
            // from target and is copied. The fourth line shows the same storage file applied to a
            // second folder too.
            File.WriteAllText(lan + "a.txt", "new a");
            File.WriteAllText(Path.Combine(target, "a.txt"), "old");
            File.WriteAllText(lan + "b.txt", "new b");
            File.WriteAllText(Path.Combine(target, "b.txt"), "kept!");
            File.WriteAllText(lan + "c.txt", "new c");
            string other = Dir("other");
            File.WriteAllText(Path.Combine(other, "a.txt"), "old");

            string output = Run(List(Line("a.txt", "size=5"), Line("b.txt", "size=5"), Line("c.txt", "size=5"),
                "file=a.txt|folder=" + other + "|storage=a.txt|size=5"));

            Assert.Equal("new a", Target("a.txt"));
            Assert.Equal("old", File.ReadAllText(work + "backup/a.txt"));
            Assert.Equal("kept!", Target("b.txt"));
            Assert.False(File.Exists(work + "backup/b.txt"));
            Assert.Contains("File not replaced", output);
            Assert.Equal("new c", Target("c.txt"));
            Assert.Equal("new a", File.ReadAllText(Path.Combine(other, "a.txt")));
        }

        [Fact]
        public void VersionAndMinDateChecksDecideAndUnparsableValuesAreLogged()
        {
            // The two DLLs are copies of Library.dll, so their file version is known. A version=
            // equal to it keeps same.dll, and any other version replaces other.dll.
            string dll = typeof(Library.ChannelManagerHelper).Assembly.Location;
            foreach (string name in new[] { "same.dll", "other.dll" })
            {
                File.Copy(dll, Path.Combine(target, name));
                File.WriteAllText(lan + name, "lan");
            }
            foreach (string name in new[] { "old.txt", "new.txt", "baddate.txt", "badsize.txt" })
            {
                File.WriteAllText(Path.Combine(target, name), "local");
                File.WriteAllText(lan + name, "lan");
            }

            // A past min-date keeps a file just written, while a far-future one replaces it.
            // Unparsable dates and sizes are logged at -4 and -5, and badsize.txt is still
            // reported as checked.
            Run(List(
                Line("same.dll", "version=" + FileVersionInfo.GetVersionInfo(dll).FileVersion),
                Line("other.dll", "version=9.9.9.9"),
                Line("old.txt", "min-date=2000-01-01"),
                Line("new.txt", "min-date=2999-01-01"),
                Line("baddate.txt", "min-date=someday"),
                Line("badsize.txt", "size=big")));

            Assert.NotEqual("lan", Target("same.dll"));
            Assert.Equal("lan", Target("other.dll"));
            Assert.Equal("local", Target("old.txt"));
            Assert.Equal("lan", Target("new.txt"));
            string errors = File.ReadAllText(work + "log/error.txt");
            Assert.Contains("[-4] Cannot parse date someday", errors);
            Assert.Contains("[-5] Cannot parse number big", errors);
            Assert.Contains("File to check ->badsize.txt", File.ReadAllText(work + "log/manifest.log"));
        }

        [Fact]
        public void MissingListFileIsLoggedAtMinus100AndTheUnsentMailSetsLastError()
        {
            // The list file does not exist, yet the run still exits 0.
            Run(Path.Combine(root, "none.txt"));

            Assert.Contains("[-100] list file [", File.ReadAllText(work + "log/manifest.log"));
            Assert.Contains("[-100] list file [", File.ReadAllText(work + "log/error.txt"));
            Assert.Contains("<fieldname>LastError</fieldname>", File.ReadAllText(work + "cm-config.xml"));
        }

        [Fact]
        public void ZipEntriesComeFromThePathFolderOrFromAZipFetchedOnceFromTheWeb()
        {
            // pack.zip sits in work, which is the program's folder because path= is left out, so
            // it is read locally and never requested. two.txt is still found although its entry is
            // under sub/.
            File.WriteAllBytes(work + "pack.zip", Zip("one.txt", "one", "sub/two.txt", "two"));
            using (WebServer web = new WebServer())
            {
                web.Files["remote.zip"] = Zip("r1.txt", "r one", "r2.txt", "r two");
                File.WriteAllText(Path.Combine(target, "kept.txt"), "old");
                Run(List(
                    Line("kept.txt", "size=9", "absent.zip"),
                    Line("one.txt", "size=3", "pack.zip"),
                    Line("two.txt", "size=3", "pack.zip"),
                    Line("r1.txt", "size=5", "remote.zip"),
                    Line("r2.txt", "size=5", "remote.zip")), web.Address, withPath: false);
                // absent.zip is asked for once and gets 404, which leaves kept.txt as it was.
                // remote.zip is fetched once and serves both r1.txt and r2.txt.
                Assert.Equal(new[] { "absent.zip", "remote.zip" }, web.Requests);
            }

            Assert.Equal("old", Target("kept.txt"));
            Assert.Equal("one", Target("one.txt"));
            Assert.Equal("two", Target("two.txt"));
            Assert.Equal("r one", Target("r1.txt"));
            Assert.Equal("r two", Target("r2.txt"));
        }

        [Fact]
        public void FileNotOnTheLanIsDownloadedToItsTargetAndA404IsLoggedWhileTheRunGoesOn()
        {
            File.WriteAllText(Path.Combine(target, "w.txt"), "old");
            File.WriteAllText(Path.Combine(target, "gone.txt"), "old");
            string output;
            using (WebServer web = new WebServer())
            {
                web.Files["w-v2.txt"] = Encoding.ASCII.GetBytes("from web");
                web.Files["after.txt"] = Encoding.ASCII.GetBytes("after");
                // Without source= every file comes from the web under its storage name. w.txt
                // downloads as w-v2.txt and its old copy is backed up, gone.txt gets 404 and stays
                // old, and after.txt is still processed.
                output = Run(List(Line("w.txt", "size=8", "w-v2.txt"), Line("gone.txt", "size=1"), Line("after.txt", "size=5")), web.Address, withSource: false);
            }

            Assert.Equal("from web", Target("w.txt"));
            Assert.Equal("old", File.ReadAllText(work + "backup/w.txt"));
            Assert.Contains("Error downloading file from web...", output);
            Assert.Equal("old", Target("gone.txt"));
            Assert.Equal("after", Target("after.txt"));
        }

        [Fact]
        public void ServiceTrueStopsTheMatchingServiceBeforeTheCopyAndStartsItAfter()
        {
            string registry = Dir("registry");
            // appsvc's ImagePath names app.txt with arguments, idlesvc names it with a Status
            // value set, othersvc names another file and websvc names web.txt.
            Service(registry, "appsvc", Path.Combine(target, "app.txt") + " --run");
            Service(registry, "idlesvc", Path.Combine(target, "app.txt"), "<value name=\"Status\" type=\"int\">1</value>");
            Service(registry, "othersvc", "/opt/other/other.exe");
            Service(registry, "websvc", Path.Combine(target, "web.txt"));
            File.WriteAllText(lan + "app.txt", "new app");
            File.WriteAllText(Path.Combine(target, "app.txt"), "old");
            File.WriteAllText(Path.Combine(target, "web.txt"), "old");

            // The expected order for appsvc is File will be replaced, then stopped, Starting
            // Service and started. idlesvc is started but never stopped, othersvc never appears,
            // and websvc is still started after its download fails.
            string output = Run(List(Line("app.txt", "size=7") + "|service=true", Line("web.txt", "size=7") + "|service=true"), registry: registry);

            int stop = output.IndexOf("Service appsvc stopped");
            int starting = output.IndexOf("Starting Service");
            Assert.True(stop > output.IndexOf("File will be replaced") && starting > stop, output);
            Assert.True(output.IndexOf("Service appsvc started") > starting, output);
            Assert.DoesNotContain("othersvc", output);
            Assert.DoesNotContain("idlesvc stopped", output);
            Assert.True(output.IndexOf("Service idlesvc started") > starting, output);
            Assert.Equal("new app", Target("app.txt"));
            Assert.True(output.IndexOf("Service websvc started") > output.IndexOf("Error downloading file from web..."), output);
            Assert.Equal("old", Target("web.txt"));
        }

        // A service in Mono's file registry, the form that MONO_REGISTRY_PATH points at.
        static void Service(string registry, string name, string imagePath, string status = "")
        {
            // Each key is a nested folder under LocalMachine holding a values.xml. ImagePath is
            // XML-escaped, and status is raw XML added inside the same values element.
            string key = Directory.CreateDirectory(Path.Combine(registry, "LocalMachine/system/currentcontrolset/services/" + name)).FullName;
            File.WriteAllText(Path.Combine(key, "values.xml"),
                "<values><value name=\"ImagePath\" type=\"string\">" + System.Security.SecurityElement.Escape(imagePath) + "</value>" + status + "</values>");
        }

        /// <summary>
        /// Takes alternating entry names and texts, so an odd count throws at i + 1. Each entry
        /// writer is disposed before the archive, and ToArray is read after the archive is
        /// disposed, once its central directory has been written.
        /// </summary>
        static byte[] Zip(params string[] namesAndTexts)
        {
            MemoryStream memory = new MemoryStream();
            using (ZipArchive zip = new ZipArchive(memory, ZipArchiveMode.Create))
                for (int i = 0; i < namesAndTexts.Length; i += 2)
                    using (StreamWriter entry = new StreamWriter(zip.CreateEntry(namesAndTexts[i]).Open()))
                        entry.Write(namesAndTexts[i + 1]);
            return memory.ToArray();
        }

        // A web server on 127.0.0.1 that serves Files and notes each path asked for.
        sealed class WebServer : IDisposable
        {
            public readonly Dictionary<string, byte[]> Files = new Dictionary<string, byte[]>();
            public readonly List<string> Requests = new List<string>();
            public readonly string Address;
            readonly HttpListener listener = new HttpListener();

            public WebServer()
            {
                // Binding a TcpListener to port 0 lets the system pick a free port, which is then
                // released and handed to HttpListener.
                TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
                probe.Start();
                Address = "127.0.0.1:" + ((IPEndPoint)probe.LocalEndpoint).Port;
                probe.Stop();
                listener.Prefixes.Add("http://" + Address + "/");
                listener.Start();
                new Thread(Serve) { IsBackground = true }.Start();
            }

            void Serve()
            {
                // Runs on a background thread and handles one request at a time. GetContext throws
                // once Dispose closes the listener, and that ends the loop.
                while (true)
                {
                    HttpListenerContext context;
                    try { context = listener.GetContext(); }
                    catch { return; }
                    // The leading slash is dropped so request paths match Files keys and the names
                    // tests assert on. Unknown names get 404 with an empty body.
                    string name = context.Request.Url.AbsolutePath.TrimStart('/');
                    lock (Requests) Requests.Add(name);
                    byte[] data;
                    if (Files.TryGetValue(name, out data))
                        context.Response.OutputStream.Write(data, 0, data.Length);
                    else
                        context.Response.StatusCode = 404;
                    context.Response.Close();
                }
            }

            public void Dispose()
            {
                listener.Close();
            }
        }
    }
}
