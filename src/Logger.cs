/*
 * Wraps a log4net logger with helpers that put the logger's name and the caller's source location,
 * taken from a runtime stack trace, in front of each message, and copy most messages to the
 * debugger output through Debug.WriteLine. The static constructor loads log4net's XML
 * configuration and builds the shared Global instance. Other instances are keyed by a component
 * type. The *If methods compare a TraceSwitch's level with the requested TraceLevel before
 * formatting, then map Error, Warning, Info and Verbose onto log4net's Error, Warn, Info and
 * Debug. The ResponseWrite methods also write the message into the current ASP.NET response as a
 * styled HTML block when an HttpContext exists, and the Dump methods turn bytes into hex lines of
 * 32 that go out through Debug.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Web;
using log4net;
using System.Text.RegularExpressions;

namespace _3dSolarSystemUpdaterN
{
    public class Logger
    {
        /// <summary>
        /// Prefix for every formatted message: the component type's full name, or "Global" for the
        /// shared instance.
        /// </summary>
        private string loggerName;
        /// <summary>
        /// ResponseWrite(format, args) puts this markup in place of null arguments, so a null shows
        /// up in the page as a small grey "null" badge.
        /// </summary>
        private const string NULL_DISPLAY_STRING = "<span style=\"background-color:#EeEeEe;color:#999999;font-size:9pt;font-weight:bold;\">null</span>";
        /// <summary>
        /// Named value for the noAddedHtml parameter of the ResponseWrite overloads. Passing true
        /// writes the text without turning newlines into &lt;br /&gt; tags.
        /// </summary>
        public const bool NO_ADDED_HTML = true;
        /// <summary>
        /// Shared instance set up by the static constructor, for code that has no component type of
        /// its own.
        /// </summary>
        public static Logger Global;

        /// <summary>
        /// Runs before any Logger member is first used, so log4net is configured before any ILog is
        /// fetched.
        /// </summary>
        static Logger()
        {
            // Reads the log4net settings from the application's configuration file. This must
            // happen before the GetLogger calls, or the loggers would be fetched before their
            // appenders are set up.
            log4net.Config.XmlConfigurator.Configure();
            Global = new Logger()
            {
                logger = LogManager.GetLogger("Global"),
                loggerName = "Global",
            };
        }

        /// <summary>
        /// Every construction path assigns this before the instance is handed out. Every logging
        /// method writes through it.
        /// </summary>
        private ILog logger = null;

        /// <summary>
        /// Used only by the static constructor, whose object initializer then sets both the ILog
        /// and the name.
        /// </summary>
        private Logger()
        {
        }

        /// <summary>
        /// componentType must be non-null. Its FullName becomes the message prefix, and the type
        /// also names the log4net logger, so log4net configuration can target it by namespace.
        /// </summary>
        public Logger(Type componentType)
        {
            loggerName = componentType.FullName;
            logger = LogManager.GetLogger(componentType);
        }

        private string GetSourceLocation()
        {
            var trace = new StackTrace(true);
            if (trace.FrameCount < 2)
            {
                return "(unknown location)";
            }
            StackFrame frame = trace.GetFrame(2);
            return string.Format("line {0}:{1}()", frame.GetFileLineNumber(), frame.GetMethod().Name);
        }


        // Get's The Log Message Proper's Position In the .NET Runtime's StackTrace
        private string GetFileLineMethod(int depth = 2)
        {
            FileInfo fileInfo = null;                   // container for path
            string fileName = string.Empty;             // each Stackframe's file name
            bool foundLogger = false;
            string methodName = string.Empty;           // each Stackframe's method name
            long lineNumber = 0;                        // each Stackframe's line number
            string filePath = string.Empty;             // each Stackframe's file path
            string message = string.Empty;              // Final composed message

            StackTrace trace = new StackTrace(true);    // stack trace
            // A stack shorter than the requested depth has no caller frame to report, so a
            // placeholder is returned.
            if (trace.FrameCount < depth)
            {
                message = "(unknown location)";
            }
            else
            {
                // filePath comes back null or empty when the chosen frame has no symbol file
                // information.
                StackFrame frame = GetNonLoggerFrame(trace, depth, out filePath);
                if (filePath == null)
                {
                    // Fallback when there is no file path: find this method's own frame and step
                    // two frames past it, which is the caller of whatever method called
                    // GetFileLineMethod.
                    for (int i = 0; i < trace.FrameCount; i++)
                    {
                        frame = trace.GetFrame(i);
                        methodName = frame.GetMethod().Name;
                        if (methodName == "GetFileLineMethod")
                        {
                            // For example, when this method is frame 0 and LogIf is frame 1, depth
                            // becomes 2, which is LogIf's caller.
                            depth = i + 2;
                            foundLogger = true;
                            break;
                        }
                    }
                    // If the search finds nothing, frame keeps the last frame the loop looked at
                    // and filePath stays null.
                    if (foundLogger)
                    {
                        frame = trace.GetFrame(depth);
                        filePath = frame.GetFileName();
                    }
                }

                if (filePath != null)
                {
                    // FileInfo is used only to split off the file name. Building it does not need
                    // the file to exist on this machine.
                    fileInfo = new FileInfo(filePath);
                    fileName = fileInfo.Name;
                }
                else
                {
                    fileName = "?fileName?";
                }
                methodName = frame.GetMethod().Name;
                if (string.IsNullOrEmpty(methodName))
                {
                    methodName = "(?methodName?)";
                }
                lineNumber = frame.GetFileLineNumber();
                // A line number of 0, which is what a frame without symbols reports, is shown as
                // "???".
                message = string.Format("[{0}]:Ln{1}:{2}();", fileName, (lineNumber > 0) ? lineNumber.ToString() : "???", methodName);
            }
            return message;
        }


        /// <summary>
        /// Walks frames upward from depth and stops at the first one whose file path is empty or
        /// does not contain "Logger". It returns that frame and its path through the out parameter.
        /// A frame without file information ends the walk right away, and so does a null frame past
        /// the end of the stack, which returns null.
        /// </summary>
        private StackFrame GetNonLoggerFrame(StackTrace trace, int depth, out string filePath)
        {
            StackFrame frame = null;
            filePath = string.Empty;
            bool isLogger = false;
            do
            {
                // skip to stack that's not the Logger
                frame = trace.GetFrame(depth++);
                if (frame != null)
                {
                    filePath = frame.GetFileName();
                }
                else
                {
                    filePath = string.Empty;
                }
                // Contains is a case-sensitive substring test, so every frame whose full path
                // contains "Logger" anywhere, including in a folder name, is skipped.
                isLogger = !string.IsNullOrEmpty(filePath) && filePath.Contains("Logger");

            } while (isLogger);
            return frame;
        }

        /// <summary>
        /// Fatal and FatalFormat do the same thing. string.Format throws FormatException when the
        /// format uses an index with no matching argument or has unbalanced braces, and none of
        /// these plain level methods catch it.
        /// </summary>
        public void FatalFormat(string format, params object[] args)
        {
            string message = string.Format(format, args);
            // The resulting record reads "Name[line N:Method()]: text". Unlike the other levels,
            // it is not copied to the debugger output.
            logger.Fatal(string.Format("{0}[{1}]: {2}", loggerName, GetSourceLocation(), message));
        }

        public void Fatal(string format, params object[] args)
        {
            string message = string.Format(format, args);
            logger.Fatal(string.Format("{0}[{1}]: {2}", loggerName, GetSourceLocation(), message));
        }

        public void ErrorFormat(string format, params object[] args)
        {
            string message = string.Format(format, args);
            // The debugger output gets the message without the name and location prefix.
            System.Diagnostics.Debug.WriteLine(message);
            logger.Error(string.Format("{0}[{1}]: {2}", loggerName, GetSourceLocation(), message));
        }

        public void Error(string format, params object[] args)
        {
            string message = string.Format(format, args);
            System.Diagnostics.Debug.WriteLine(message);
            logger.Error(string.Format("{0}[{1}]: {2}", loggerName, GetSourceLocation(), message));
        }

        public void WarnFormat(string format, params object[] args)
        {
            string message = string.Format(format, args);
            System.Diagnostics.Debug.WriteLine(message);
            logger.Warn(string.Format("{0}[{1}]: {2}", loggerName, GetSourceLocation(), message));
        }

        public void Warn(string format, params object[] args)
        {
            string message = string.Format(format, args);
            System.Diagnostics.Debug.WriteLine(message);
            logger.Warn(string.Format("{0}[{1}]: {2}", loggerName, GetSourceLocation(), message));
        }

        public void InfoFormat(string format, params object[] args)
        {
            string message = string.Format(format, args);
            System.Diagnostics.Debug.WriteLine(message);
            logger.Info(string.Format("{0}[{1}]: {2}", loggerName, GetSourceLocation(), message));
        }

        public void Info(string format, params object[] args)
        {
            string message = string.Format(format, args);
            System.Diagnostics.Debug.WriteLine(message);
            logger.Info(string.Format("{0}[{1}]: {2}", loggerName, GetSourceLocation(), message));
        }

        public void DebugFormat(string format, params object[] args)
        {
            string message = string.Format(format, args);
            System.Diagnostics.Debug.WriteLine(message);
            logger.Debug(string.Format("{0}[{1}]: {2}", loggerName, GetSourceLocation(), message));
        }

        public void Debug(string format, params object[] args)
        {
            string message = string.Format(format, args);
            System.Diagnostics.Debug.WriteLine(message);
            logger.Debug(string.Format("{0}[{1}]: {2}", loggerName, GetSourceLocation(), message));
        }

        /// <summary>
        /// Writes the message as it is, at Info level, with no prefix and no formatting, so braces
        /// in the text are safe here.
        /// </summary>
        public void Log(string message)
        {
            logger.Info(message);
            System.Diagnostics.Debug.WriteLine(message);
        }

        public void Log(string format, params object[] args)
        {
            string message = string.Format(format, args);
            // Only the log4net record carries the prefix. The debugger line gets the bare message.
            string final = string.Format("{0}[{1}]: {2}", loggerName, GetSourceLocation(), message);
            logger.Info(final);
            System.Diagnostics.Debug.WriteLine(message);
        }

        /// <summary>
        /// Maps the TraceLevel to a log4net level. TraceLevel.Off matches no branch, so such a
        /// message reaches only the debugger output.
        /// </summary>
        public void Log(TraceLevel Level, string format, params object[] args)
        {
            string message = string.Format(format, args);
            string final = string.Format("{0}[{1}]: {2}", loggerName, GetSourceLocation(), message);

            if (Level == TraceLevel.Error)
            {
                logger.Error(final);
            }
            if (Level == TraceLevel.Warning)
            {
                logger.Warn(final);
            }
            if (Level == TraceLevel.Info)
            {
                logger.Info(final);
            }
            if (Level == TraceLevel.Verbose)
            {
                logger.Debug(final);
            }
            System.Diagnostics.Debug.WriteLine(message);

        }

        public string OneLine(string multipleLines)
        {
            return sOneLine(multipleLines);
        }

        /// <summary>
        /// Escapes backslashes first and then line breaks, so "a\b" followed by a newline and "c"
        /// becomes a\\b\nc on one line. If backslashes were escaped last, they would double the
        /// ones the newline escapes just added. Null input gives an empty string.
        /// </summary>
        public static string sOneLine(string multipleLines)
        {
            string retval = string.Empty;
            if (multipleLines != null)
            {
                retval = multipleLines.Replace(@"\",@"\\");
                retval = retval.Replace("\n", "\\n");
                retval = retval.Replace("\r", "\\r");
            }
            return retval;
        }

        /// <summary>
        /// Writes when the switch level is at or above the requested level. TraceLevel runs Off=0,
        /// Error=1, Warning=2, Info=3, Verbose=4, so a switch at Warning passes Error and Warning
        /// and drops Info and Verbose. args is null only when a caller passes null on purpose, and
        /// then format is used word for word.
        /// </summary>
        public void LogIf(System.Diagnostics.TraceSwitch traceSwitch, System.Diagnostics.TraceLevel Level, string format, params object[] args)
        {
            if (!(traceSwitch.Level < Level))
            {
                string message = string.Empty;

                try
                {
                    if (args != null)
                    {
                        message = string.Format(format, args);
                    }
                    else
                    {
                        message = format;
                    }
                }
                catch (Exception ex)
                {
                    // When the format is bad, the format and the exception are logged through
                    // recursive Error-level calls, and the line below goes on with an empty
                    // message.
                    this.LogIf(traceSwitch, System.Diagnostics.TraceLevel.Error, "\n\n****EXCEPTION: Error in Format String: '{0}'", format);
                    this.LogIf(traceSwitch, System.Diagnostics.TraceLevel.Error, "\n{0}\n\n", ex.ToString());
                }

                // Example: "Updater:2;\t>[Program.cs]:Ln120:Main();\ttext". The number is the
                // switch's own level, not the level of this message, and the location search skips
                // every frame that lies in Logger.cs.
                string final = string.Format("{0}:{1};\t>{2}\t{3}", traceSwitch.DisplayName, (int)traceSwitch.Level, GetFileLineMethod(), message);

                // The debugger copy is stamped with the local time as
                // minutes:seconds.milliseconds.
                System.Diagnostics.Debug.WriteLine(string.Format("{0:mm:ss.fff} \t{1}", DateTime.Now, final));

                if (Level == TraceLevel.Error)
                {
                    logger.Error(final);
                }
                if (Level == TraceLevel.Warning)
                {
                    logger.Warn(final);
                }
                if (Level == TraceLevel.Info)
                {
                    logger.Info(final);
                }
                if (Level == TraceLevel.Verbose)
                {
                    logger.Debug(final);
                }
            }
        }

        public void ErrorIf(System.Diagnostics.TraceSwitch traceSwitch, string format, params object[] args)
        {
            // The extra frame this wrapper adds lies in Logger.cs, so GetFileLineMethod skips it
            // and still reports the outside caller.
            LogIf(traceSwitch, TraceLevel.Error, format, args);
        }

        public void WarnIf(System.Diagnostics.TraceSwitch traceSwitch, string format, params object[] args)
        {
            LogIf(traceSwitch, TraceLevel.Warning, format, args);
        }

        public void InfoIf(System.Diagnostics.TraceSwitch traceSwitch, string format, params object[] args)
        {
            LogIf(traceSwitch, TraceLevel.Info, format, args);
        }

        public void DebugIf(System.Diagnostics.TraceSwitch traceSwitch, string format, params object[] args)
        {
            LogIf(traceSwitch, TraceLevel.Verbose, format, args);
        }

        public void ResponseWriteAndFlushIf(System.Diagnostics.TraceSwitch traceSwitch, System.Diagnostics.TraceLevel Level, string format, params object[] args)
        {
            // Uses the same switch test as LogIf: the switch level must be at least the requested
            // level.
            if (!(traceSwitch.Level < Level))
            {
                ResponseWriteAndFlush(format, args);
            }
        }

        public void ResponseWriteAndFlush(string format, params object[] args)
        {
            // ResponseWrite writes the block and logs it first. The Flush below then sends the
            // buffered output to the client before the request finishes.
            ResponseWrite(format, args);

            HttpContext context = HttpContext.Current;
            if (context != null)
            {
                HttpResponse response = context.Response;
                if (response != null)
                {
                    response.Flush();
                }
            }
        }

        /// <summary>
        /// Turns newlines into &lt;br /&gt; but otherwise puts the text into the HTML as it is. A
        /// null text throws NullReferenceException.
        /// </summary>
        public void ResponseWrite(string text)
        {
            // Depth 3 is where the location search starts.
            int depth = 3;
            string format = text.Replace("\n", "<br />");


            HttpContext context = HttpContext.Current;
            if (context != null)
            {
                HttpResponse response = context.Response;

                if (response != null)
                {
                    response.Write(string.Format("<div style=\"border-bottom: 1px solid #CcCc99; font-family:'Lucida Sans Unicode'; font-size:8pt; line-height:8pt; padding:2px; background-color:#FFFFCC;\"><span style=\"color:#999999;\">{0}</span> \t {1}</div>",
                        GetFileLineMethod(depth), format));
                }
            }

            // Also logged through Log(string), so this record goes to Info whatever any switch
            // says, and the location is worked out a second time.
            Log(string.Format("Response.Write:{0}:  {1}", GetFileLineMethod(depth), format));
        }

        /// <summary>
        /// With noAddedHtml set to true, the text keeps its newlines. It is still wrapped in the
        /// same styled block.
        /// </summary>
        public void ResponseWrite(bool noAddedHtml, string text)
        {
            int depth = 3;
            string format;

            if (noAddedHtml)
            {
                format = text;
            }
            else
            {
                format = text.Replace("\n", "<br />");
            }

            HttpContext context = HttpContext.Current;
            if (context != null)
            {
                HttpResponse response = context.Response;

                if (response != null)
                {
                    response.Write(string.Format("<div style=\"border-bottom: 1px solid #CcCc99; font-family:'Lucida Sans Unicode'; font-size:8pt; line-height:8pt; padding:2px; background-color:#FFFFCC;\"><span style=\"color:#999999;\">{0}</span> \t {1}</div>",
                        GetFileLineMethod(depth), format));
                }
            }

            Log(string.Format("Response.Write:{0}:  {1}", GetFileLineMethod(depth), format));
        }

        public void ResponseWriteIf(System.Diagnostics.TraceSwitch myTraceSwitch, System.Diagnostics.TraceLevel Level, string text)
        {
            if (!(myTraceSwitch.Level < Level))
            {
                ResponseWrite(text);
            }
        }

        public void ResponseWriteIf(System.Diagnostics.TraceSwitch myTraceSwitch, System.Diagnostics.TraceLevel Level, bool noAddedHtml, string text)
        {
            if (!(myTraceSwitch.Level < Level))
            {
                ResponseWrite(noAddedHtml, text);
            }
        }

        /// <summary>
        /// The null replacement writes into args itself, so an array that a caller passes in
        /// explicitly comes back with those slots changed.
        /// </summary>
        public void ResponseWrite(string format, params object[] args)
        {
            string text = string.Empty;
            int depth = 3;

            // Response.Write chokes on null. Replace nulls with NULL_DISPLAY_STRING
            for( int i = 0; i < args.Length; i++)
            {
                if (args[i] == null)
                    args[i] = NULL_DISPLAY_STRING;
            }

            // On a bad format, the error is written through recursive ResponseWrite calls, and
            // then an empty block is still written and logged for this call.
            try
            {
                text = string.Format(format, args);
            }
            catch (Exception ex)
            {
                this.ResponseWrite("\n\n****EXCEPTION: Error in Format String: '{0}'", format);
                this.ResponseWrite("\n{0}\n\n", ex.ToString());
            }

            text = text.Replace("\n", "<br />");

            HttpContext context = HttpContext.Current;
            if (context != null)
            {
                HttpResponse response = context.Response;
                if (response != null)
                {
                    response.Write(string.Format("<div style=\"border-bottom: 1px solid #CcCc99; font-family:'Lucida Sans Unicode'; font-size:8pt; line-height:8pt; padding:2px; background-color:#FFFFCC;\"><span style=\"color:#999999;\">{0}</span> \t {1}</div>",
                        GetFileLineMethod(depth), text));
                }
            }

            Log(string.Format("Response.Write:{0}:  {1}", GetFileLineMethod(depth), text));
        }

        public void ResponseWriteIf(System.Diagnostics.TraceSwitch traceSwitch, System.Diagnostics.TraceLevel Level, string format, params object[] args)
        {
            if (!(traceSwitch.Level < Level))
            {
                ResponseWrite(format, args);
            }
        }


        /// <summary>
        /// Handles messages that already begin with a location header such as "x:Ln118:Check();
        /// Error". It swaps that header for one worked out here with "!" in front, giving
        /// "![Program.cs]:Ln120:Main(); Error". The four patterns end the header at "; ", ";", ": "
        /// or ":" and are tried in that order. Regex.Replace returns the input unchanged when
        /// nothing matches, and that is how each fallback is detected.
        /// </summary>
        private string ReplaceFileLineMethod(string message)
        {
            string result = message;
            string header = GetFileLineMethod(3);
            if (header != string.Empty)
            {
                // put back a valid header, but marked as an interior string, so the [filename] style 
                // won't be included in GetFileLineMethod()
                header = string.Format("!{0}", header);

                // Check for various patterns b/c I don't know how to easily test for one of these alternatives within a regex:
                // ^:Ln118:MyAssert(); Error: 0x999

                result = Regex.Replace(message, @"^\s*.*:Ln[0123456789]*\:.*?; ", header + " ");

                if (result == message)
                {
                    // ^:Ln118:MyAssert();Error: 0x999
                    result = Regex.Replace(message, @"^\s*.*:Ln[0123456789]*\:.*?;", header);

                    if (result == message)
                    {
                        // ^:Ln118:MyAssert(): Error: 0x999
                        result = Regex.Replace(message, @"^\s*.*:Ln[0123456789]*\:.*?: ", header + " ");

                        if (result == message)
                        {
                            // ^:Ln118:MyAssert Error: 0x999
                            result = Regex.Replace(message, @"^\s*.*:Ln[0123456789]*\:.*?:", header);
                        }
                    }
                }
            }
            return result;
        }


        /// <summary>
        /// The bool alone decides whether anything is written. A message that already holds ":LnN:"
        /// gets its header replaced, and any other message gets "&gt;" plus the location in front.
        /// It is written at Info and to the debugger output.
        /// </summary>
        [Obsolete("LogIfBSO function is not the preferred function, use LogIf instead. (LogIfBSO remains because it has nearly the same signature as Debug.WriteLineIf() )") ]
        public void LogIfBSO(bool Level, string format, params object[] args)
        {
            string message = string.Empty;
            if (Level)
            {
                message = string.Format(format, args);

                Match match = Regex.Match(message, @"\:Ln[0123456789]*\:");

                if (match.Success)
                {
                    message = ReplaceFileLineMethod(message);
                }
                else
                {
                    message = string.Format(">{0} {1}", GetFileLineMethod(2), message);
                }
                logger.Info(message);
                System.Diagnostics.Debug.WriteLine(message);
            }
        }

        /// <summary>
        /// Hex dump with 32 bytes per line, each line starting with its offset as at least four hex
        /// digits, so the second line begins "0020: ". A missing or unreadable file is caught and
        /// reported through ErrorFormat.
        /// </summary>
        public void DumpFile(string filename)
        {
            try
            {
                StringBuilder sb = new StringBuilder();
                sb.AppendFormat("\nDump file: {0}\n\n", filename);

                using (var stream = File.OpenRead(filename))
                {
                    int linenum = 0;
                    int bytecount = 0;
                    bool done = false;

                    while (!done)
                    {
                        // ReadByte returns -1 at the end of the stream, which ends the loop.
                        int value = stream.ReadByte();
                        if (value >= 0)
                        {
                            if (bytecount == 0)
                            {
                                sb.AppendFormat("{0:x4}: ", linenum);
                            }
                            sb.AppendFormat("{0:x2} ", value);

                            if (++bytecount >= 32)
                            {
                                sb.AppendLine();
                                linenum += 32;
                                bytecount = 0;
                            }
                        }
                        else
                        {
                            done = true;
                        }
                    }
                    Debug(sb.ToString());
                }
            }
            catch (Exception ex)
            {
                this.ErrorFormat("Logger::DumpFile: Exception trying to dump file {0}: {1} ", filename, ex);
            }
        }

        
        /// <summary>
        /// Reads at most length bytes, starting from the stream's current position and moving it
        /// forward, and stops early once Position reaches Length. Offsets count from where the dump
        /// started. A stream that cannot seek throws on Position or Length, and that exception is
        /// caught and reported.
        /// </summary>
        public void DumpStream(Stream stream, long length)
        {
            try
            {
                StringBuilder sb = new StringBuilder();
                sb.AppendFormat("\nDump Stream: Size {0}\n\n", length);
                int linenum = 0;
                int bytecount = 0;
                bool done = false;
                // A length of zero or less gives just the header.
                while (!done && (length-- > 0))
                {
                    if (stream.Position < stream.Length)
                    {
                        int value = stream.ReadByte();

                        if (bytecount == 0)
                        {
                            sb.AppendFormat("{0:x4}: ", linenum);
                        }
                        sb.AppendFormat("{0:x2} ", value);

                        if (++bytecount >= 32)
                        {
                            sb.AppendLine();
                            linenum += 32;
                            bytecount = 0;
                        }
                    }
                    else
                    {
                        done = true;
                    }
                }
                sb.Append("\n\n");
                Debug(sb.ToString());
            }
            catch (Exception ex)
            {
                this.ErrorFormat("Logger::DumpStream: Exception trying to dump stream {0} ", ex);
            }
        }

        /// <summary>
        /// message goes straight in front of "Dump Byte Array:" with no separator. A null array
        /// throws inside foreach and ends up in the catch.
        /// </summary>
        public void DumpByteArray(byte[] data, string message)
        {
            try
            {
                StringBuilder sb = new StringBuilder();
                sb.AppendFormat("{0}Dump Byte Array: \n", message);

                int linenum = 0;
                int bytecount = 0;

                foreach (byte b in data)
                {
                    if (bytecount == 0)
                    {
                        sb.AppendFormat("{0:x4}: ", linenum);
                    }
                    sb.AppendFormat("{0:x2} ", b);

                    if (++bytecount >= 32)
                    {
                        sb.AppendLine();
                        linenum += 32;
                        bytecount = 0;
                    }
                }
                Debug(sb.ToString());
            }
            catch (Exception ex)
            {
                this.ErrorFormat("Logger::DumpStream: Exception trying to dump stream {0} ", ex);
            }
        }

    }


} // namespace
