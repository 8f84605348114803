/*
 * Runs the built updater end to end under Mono, each test in a fresh temporary home that holds the
 * Public folder and Mono's registry files. Run first sets the installed version with a shell stub,
 * then serves version.txt and the installer through the proxy port and starts the updater, waiting
 * for it to exit. The tests then check what was staged in the Public folder and in the RunOnce
 * key. Dispose deletes the whole home, so nothing carries over between tests.
 */
using System;
using System.Diagnostics;
using System.IO;
using Xunit;

namespace _3dSolarSystemUpdaterN.Tests
{
    /// <summary>
    /// Runs the built updater as a user starts it, under Mono, with its own home (and so its own
    /// registry) and Public folder; the download server's name does not resolve, so its requests
    /// reach the loopback server through the proxy in appSettings.
    /// </summary>
    public class UpdateRunTests : IDisposable
    {
        /// <summary>
        /// Latin-1 turns each char into one byte, so this string is both the served bytes and the
        /// expected file content, and its Length is the size that version.txt announces.
        /// </summary>
        const string Installer = "MZ\u0090\u0000 setup of the new version";
        readonly string home = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
        readonly string publicFolder;

        public UpdateRunTests()
        {
            // CreateDirectory also creates the random home above it.
            publicFolder = Directory.CreateDirectory(Path.Combine(home, "Public")).FullName;
        }

        public void Dispose()
        {
            Directory.Delete(home, true);
        }

        /// <summary>
        /// The file in which Mono keeps the current user's RunOnce values, under the HOME that
        /// Start sets.
        /// </summary>
        string RunOnce => Path.Combine(home, ".mono/registry/CurrentUser/software/microsoft/windows/currentversion/runonce/values.xml");

        void Run(int installedMinor, string version, int size)
        {
            string built = AppDomain.CurrentDomain.BaseDirectory;
            // The stub takes 1 and installedMinor. The tests pair minor 5 with versions 1.0006,
            // named newer, and 1.0005, named the same.
            Start("sh", string.Format("{0}/../../../../stubs/installed-version.sh 1 {1}", built, installedMinor));
            // version.txt holds three lines: the version, the installer's expected size in bytes,
            // and the installer's URL.
            string versionTxt = string.Format("{0}\n{1}\nhttp://www.downloads.example/install/setup.exe\n", version, size);
            // The proxied request lines carry the full URL. Any other request gets a 404, and the
            // server stays up until the updater has exited.
            using (new LoopbackServer(LoopbackServer.ProxyPort, request =>
                request.Line.StartsWith("GET http://www.downloads.example/install/version.txt ") ? ("200 OK", "", versionTxt)
                : request.Line.StartsWith("GET http://www.downloads.example/install/setup.exe ") ? ("200 OK", "", Installer)
                : ("404 Not Found", "", "")))
            {
                Start("mono", "--debug " + Path.Combine(built, "3dSolarSystemUpdaterN.exe"));
            }
        }

        void Start(string program, string arguments)
        {
            var start = new ProcessStartInfo(program, arguments) { UseShellExecute = false, RedirectStandardError = true };
            start.EnvironmentVariables["HOME"] = home;
            start.EnvironmentVariables["PUBLIC"] = publicFolder;
            start.EnvironmentVariables["MONO_IOMAP"] = "all";
            using (Process process = Process.Start(start))
            {
                // Stderr is read to its end before waiting, so a full pipe cannot block the child
                // while the test waits for it to exit.
                string errors = process.StandardError.ReadToEnd();
                // Gives up after 60 seconds, failing the test rather than hanging.
                Assert.True(process.WaitForExit(60000));
                Assert.True(process.ExitCode == 0, program + " " + arguments + ": " + errors);
            }
        }

        [Fact]
        public void ANewerVersionIsStagedForTheNextLogon()
        {
            Run(5, "1.0006", Installer.Length);

            // the program joins its paths with a backslash, as on Windows; MONO_IOMAP maps it
            string installer = publicFolder + @"\setup.exe";
            string batchFile = publicFolder + @"\3dsolar.bat";
            Assert.Equal(Installer, File.ReadAllText(Path.Combine(publicFolder, "setup.exe"), LoopbackServer.Latin1));
            // The batch file runs the installer, deletes it, then deletes itself.
            Assert.Equal(new[] { installer, "DEL " + installer, "(goto) 2>nul & del \"%~f0\"" }, File.ReadAllLines(Path.Combine(publicFolder, "3dsolar.bat")));
            Assert.Contains("<value name=\"3dsolar\"\ntype=\"string\">" + batchFile + "</value>", File.ReadAllText(RunOnce));
        }

        [Fact]
        public void TheSameVersionStagesNothing()
        {
            Run(5, "1.0005", Installer.Length);

            Assert.Empty(Directory.GetFileSystemEntries(publicFolder));
            Assert.False(File.Exists(RunOnce));
        }

        [Fact]
        public void AnInstallerOfAnotherSizeIsNotSaved()
        {
            // version.txt announces one byte more than is served, so the updater must not keep the
            // download or register anything.
            Run(5, "1.0006", Installer.Length + 1);

            Assert.Empty(Directory.GetFileSystemEntries(publicFolder));
            Assert.False(File.Exists(RunOnce));
        }
    }
}
