/*
 * Checks what Logger writes through log4net, captured here by a MemoryAppender. One TraceSwitch at
 * Warning decides which calls pass, and a passing entry names the switch, the calling file, line
 * and method, then the message. The tests cover format errors, HTML output into an HttpContext
 * response, hex dumps and one-line escaping. xUnit makes a new instance for each test, so each
 * test adds its own appender and removes it again in Dispose, and no test sees another's events.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Web;
using log4net.Appender;
using log4net.Config;
using Xunit;

// This file's name must not hold "Logger": Logger skips the frames of such files when it names
// the place that logged.
namespace _3dSolarSystemUpdaterN.Tests
{
    public class LogOutputTests : IDisposable
    {
        readonly Logger log = new Logger(typeof(LogOutputTests));
        /// <summary>
        /// The switch defaults to Warning, so Warning and Error entries pass while Info and Debug
        /// are dropped.
        /// </summary>
        readonly TraceSwitch warnings = new TraceSwitch("Updater", string.Empty, TraceLevel.Warning.ToString());
        readonly MemoryAppender appender = new MemoryAppender();

        public LogOutputTests()
        {
            // Adds the appender to the root logger. Dispose removes it, or later tests would keep
            // filling it.
            BasicConfigurator.Configure(appender);
        }

        public void Dispose()
        {
            ((log4net.Repository.Hierarchy.Hierarchy)log4net.LogManager.GetRepository()).Root.RemoveAppender(appender);
        }

        string[] Logged()
        {
            return appender.GetEvents().Select(e => e.Level + " " + e.RenderedMessage).ToArray();
        }

        [Fact]
        public void LogIfPassesOrDropsByTheSwitchLevelAndNamesThePlace()
        {
            log.WarnIf(warnings, "checking {0}", "version.txt");
            log.InfoIf(warnings, "not shown");
            log.DebugIf(warnings, "not shown");
            log.LogIf(warnings, TraceLevel.Error, "failed");

            string[] lines = Logged();
            Assert.Equal(2, lines.Length);
            // The expected place is the bracketed file name, Ln with a line number, and the
            // calling method with (), each field separated by ";\t".
            Assert.Matches(@"^WARN Updater:2;\t>\[LogOutputTests.cs\]:Ln\d+:LogIfPassesOrDropsByTheSwitchLevelAndNamesThePlace\(\);\tchecking version.txt$", lines[0]);
            Assert.EndsWith("\tfailed", lines[1]);
            Assert.StartsWith("ERROR", lines[1]);
        }

        [Fact]
        public void LogIfLogsABadFormatStringAsAnError()
        {
            // The format string refers to {1} while only one argument is given, so formatting
            // fails. Logger logs an ERROR naming the format string, and a WARN entry is still the
            // last one logged.
            log.WarnIf(warnings, "size: {1}", 12345);

            Assert.Contains(Logged(), line => line.StartsWith("ERROR") && line.EndsWith("Error in Format String: 'size: {1}'"));
            Assert.StartsWith("WARN", Logged().Last());
        }

        [Fact]
        public void ResponseWriteWritesADivIntoTheResponse()
        {
            // Under Mono, configuration is not read any more once an HttpContext has been made
            // outside ASP.NET: make it in a domain of its own.
            AppDomain domain = AppDomain.CreateDomain("response", null, AppDomain.CurrentDomain.SetupInformation);
            string output;
            try
            {
                // DoCallBack runs the static WriteResponse in the other domain. Its result comes
                // back as a string through the domain's data, and the domain is unloaded even if
                // the callback throws.
                domain.DoCallBack(WriteResponse);
                output = (string)domain.GetData("output");
            }
            finally
            {
                AppDomain.Unload(domain);
            }

            // The Warning and Error writes each give a div, and the dropped Info write gives none,
            // hence two. The null argument is shown as a styled "null" span, and \n becomes <br
            // />.
            string[] divs = output.Split(new[] { "</div>" }, StringSplitOptions.RemoveEmptyEntries);
            Assert.Equal(2, divs.Length);
            Assert.StartsWith("<div style=", divs[0]);
            Assert.Contains("[LogOutputTests.cs]:Ln", divs[0]);
            Assert.EndsWith("installer <span style=\"background-color:#EeEeEe;color:#999999;font-size:9pt;font-weight:bold;\">null</span><br />saved", divs[0]);
            Assert.EndsWith("\t done 2", divs[1]);
        }

        /// <summary>
        /// Static so that DoCallBack can call it. It builds a fresh instance inside the new domain,
        /// whose constructor configures log4net there as well.
        /// </summary>
        static void WriteResponse()
        {
            var test = new LogOutputTests();
            var output = new StringWriter();
            // read before the HttpContext is made, as reading it needs the configuration
            _ = test.warnings.Level;
            // The response writes into the StringWriter, so everything Logger sends to the
            // response can be read back as one string.
            HttpContext.Current = new HttpContext(new HttpRequest("", "http://localhost/", ""), new HttpResponse(output));
            test.log.ResponseWriteIf(test.warnings, TraceLevel.Warning, "installer {0}\nsaved", (object)null);
            test.log.ResponseWriteIf(test.warnings, TraceLevel.Info, "not shown {0}", 1);
            test.log.ResponseWriteAndFlushIf(test.warnings, TraceLevel.Error, "done {0}", 2);
            AppDomain.CurrentDomain.SetData("output", output.ToString());
        }

        [Fact]
        public void DumpsShowThirtyTwoBytesALineUnderHexOffsets()
        {
            byte[] data = Enumerable.Range(0, 33).Select(i => (byte)i).ToArray();
            string file = Path.GetTempFileName();
            File.WriteAllBytes(file, data);
            try
            {
                log.DumpByteArray(data, "installer ");
                // The stated size of 40 is larger than the 33 bytes in the stream, and the header
                // reports 40.
                log.DumpStream(new MemoryStream(data), 40);
                log.DumpFile(file);
            }
            finally
            {
                File.Delete(file);
            }

            string[] dumps = Logged();
            Assert.Equal(3, dumps.Length);
            // Each dump line is a four-digit hex offset, a colon, then the bytes as two hex digits
            // each, every byte followed by a space, then a newline.
            string firstLine = "0000: " + string.Join(" ", data.Take(32).Select(b => b.ToString("x2"))) + " " + Environment.NewLine + "0020: 20 ";
            Assert.All(dumps, dump => Assert.Contains(firstLine, dump));
            Assert.Contains("installer Dump Byte Array: \n0000", dumps[0]);
            Assert.Contains("Dump Stream: Size 40", dumps[1]);
            Assert.Contains("Dump file: " + file, dumps[2]);
        }

        [Fact]
        public void OneLineEscapesBackslashesAndLineBreaks()
        {
            // Backslashes are doubled and CR and LF become the two-char escapes \r and \n, so the
            // result fits on one log line.
            Assert.Equal(@"C:\\Users\\Public\r\nnext", log.OneLine("C:\\Users\\Public\r\nnext"));
            Assert.Equal(string.Empty, Logger.sOneLine(null));
        }
    }
}
