using System;
using System.Collections.Generic;
using System.Text;
using System.IO;
using System.Globalization;
using System.Runtime.CompilerServices;

namespace WelviTix.Utilities
{
    // intended to minimize impact of communication with log files, defer communication to this exception class when possible
    public class LoggingException_t : Exception
    {
        /// <summary>
        /// Built at construction so the caller's file and line are captured where the exception is
        /// thrown, not where it is logged.
        /// </summary>
        public LogItem_t error;

        public LoggingException_t(string text,
                                  LogCode errorCode,
                                  string details = "",
                                  [CallerFilePath] string filepath = "",
                                  [CallerLineNumber] int lineNumber = 0)
            : base(text)
        {
            error = new LogItem_t(text, errorCode, details, filepath, lineNumber);
        }

        /// <summary>
        /// Logging is deferred until this is called; constructing or throwing the exception does
        /// not write anything.
        /// </summary>
        public void AddExceptionToLog()
        {
            Logger.AddLogGeneral(error);
        }
    }

    public class LogItem_t
    {
        //'static' to save some memory
        static readonly string[] ModuleName = {
            "General Code",
            "File Access",
            "Application"
        };
        static readonly string[] ActionName = {
            "Normal Operation",
            "Log Only",
            "Warning",
            "Catastrophic"
        };

        public string message;
        public string stackTrace;
        public DateTime timestamp;
        public LogCode errorCode;
        public string details;

        public LogItem_t()
        {
            this.message = null;
            this.stackTrace = null;
            this.timestamp = DateTime.Now;
            this.errorCode = LogCode.NormalOperation;
        }

        /// <summary>
        /// CallerFilePath and CallerLineNumber are filled by the compiler at the call site; only
        /// the file name is kept when it can be extracted.
        /// </summary>
        public LogItem_t(string text,
                         LogCode code,
                         string longText = "",
                         [CallerFilePath] string filepath = "",
                         [CallerLineNumber] int lineNumber = 0)
        {
            string filename = filepath;
            try {
                filename = Path.GetFileName(filepath);
            } catch (Exception) { }

            this.message = text;
            this.stackTrace = filename + ", Line " + lineNumber.ToString();
            this.timestamp = DateTime.Now;
            this.errorCode = code;
            this.details = longText;
        }


        // parser to make an error report sensible to human eyes
        public string ToDisplayString()
        {
            StringBuilder sb = new StringBuilder();
            sb.Append("Action Level: ");
            sb.Append(GetActionLevel(errorCode));
            sb.Append("\nCode: ");
            // The code is shown as eight hex digits; byte 3 is the action level and byte 2 is the
            // module index.
            sb.Append($"E{((uint)errorCode):X8}");
            sb.Append("\nSource: ");
            sb.Append(GetModule(errorCode));
            sb.Append("\nMessage: ");
            sb.Append(message);
            if (!String.IsNullOrEmpty(details)) {
                sb.Append("\nDetails: \n");
                sb.Append(details);
            }
            sb.Append("\nCode Location: ");
            sb.Append(stackTrace);
            sb.Append("\nTime: ");
            // Uses the creation timestamp, whereas ToLogString stamps the current time when it
            // writes.
            sb.Append(timestamp.ToString(CultureInfo.InvariantCulture));
            return sb.ToString();
        }


        // parser to make an error report formatted to a csv line
        public string ToLogString()
        {
            StringBuilder sb = new StringBuilder();

            // code as hex string
            sb.Append($"0x{((uint)errorCode):X8},");

            // human readable code name
            sb.Append(Enum.GetName(typeof(LogCode), errorCode));
            sb.Append(",");

            // the degree center explanation
            sb.Append(message);
            // Details become an extra column only when present, so CSV rows can differ in column
            // count, and commas in the text are not escaped.
            if (!String.IsNullOrEmpty(details)) {
                sb.Append(",");
                sb.Append(details);
            }
            sb.Append(",");

            // where it happened
            sb.Append(stackTrace);
            sb.Append(",");

            // when it happened
            sb.Append(System.DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff", CultureInfo.InvariantCulture));
            return sb.ToString();
        }


        // parser to make a concise console statement
        public string ToConsoleString()
        {
            StringBuilder sb = new StringBuilder();
            
            // human readable code name
            sb.Append(Enum.GetName(typeof(LogCode), errorCode));
            sb.Append(", ");

            // the degree center explanation
            sb.Append(message);
            return sb.ToString();
        }

        // error code utilities
        public string GetModule(LogCode code)
        {
            // Bits 16 to 23 select the module name; any index at or beyond the table length gives
            // "Unknown".
            byte module = (byte)(((uint)code >> 16) & 0xFF);
            if (module < 0 || module >= ModuleName.Length) return "Unknown";
            return ModuleName[module];
        }
        public string GetActionLevel(LogCode code)
        {
            // Bits 24 to 31 select the action level, for example 0x03xxxxxx maps to
            // "Catastrophic".
            int actionLevel = (byte)(((uint)code >> 24) & 0xFF);
            if (actionLevel < 0 || actionLevel >= ActionName.Length) return "Unknown";
            return ActionName[actionLevel];
        }
    }


    /// <summary>
    /// Once installed with SetConsole, Console output is routed into the Logger as GenericInfo
    /// entries.
    /// </summary>
    public class LogRouter_t : TextWriter
    {
        // singleton instance
        private static readonly LogRouter_t Router = new LogRouter_t();

        // convenience method for calling from Xamarin Forms code
        public static void SetConsole()
        {
            Console.SetOut(Router);
        }

        // discourage instantiation
        private LogRouter_t() { }


        public override Encoding Encoding
        {
            get { return Encoding.ASCII; }
        }
        public override IFormatProvider FormatProvider
        {
            get { return CultureInfo.InvariantCulture; }
        }

        // console typically doesn't waste time with single character output.
        // we could potentially gather up individual characters until we see newline if this method ever gets called
        public override void Write(char value)
        {
            // Throws, so any Console call that writes single characters fails after redirection.
            throw new NotImplementedException("Redirected per-character writes are not implemented.");
        }


        // Write of arbitrary text
        // console handles this if the output is not redirected, and formatted by whatever way the OS wants
        //
        // We want redirected output to be formatted consistently, though
        public override void Write(string value)
        {
            Logger.AddLog(value);
        }

        // we also surely use newline terminated console messages
        public override void WriteLine(string value)
        {
            Logger.AddLog(value);
        }
    }


    public static class Logger
    {
        /// <summary>
        /// Caps the in-memory list used for display; the file on disk is limited separately by
        /// MAX_FILE_SIZE, in bytes, about 500 MB.
        /// </summary>
        public const int MAX_ERROR_ENTRIES = 1000;
        public const int EXPIRATION_TIME = 600; // seconds
        public readonly static string LogDirectory = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Program Logs");
        public const long MAX_FILE_SIZE = 500000000;
        public static List<LogItem_t> errorList;
        public static string outputFile;

        /// <summary>
        /// used for board the last 10 minutes of logging, notifies who displays logs
        /// </summary>
        public static event EventHandler NewErrorEvent;

        /// <summary>
        /// Starts a new output log file in the log directory
        /// </summary>
        public static void CreateNewLog() {
            //if Logging directory doesn't exist, create it
            if (!Directory.Exists(LogDirectory))
                Directory.CreateDirectory(LogDirectory);

            // adds the output file path to combine
            outputFile = System.IO.Path.Combine(LogDirectory, "outputLog_" + DateTime.Now.ToString("MM_dd_yyyy_HH_mm_ss") + ".txt");

            // The list is created only here, so every log call before CreateNewLog is dropped
            // silently.
            if (errorList == null) {
                errorList = new List<LogItem_t>();
            }

            // This is the first entry in the new file and also runs the size check again.
            AddLog("New log file started");
        }

        /// <summary>
        /// try not to call this constantly
        /// </summary>
        /// <param name="message"></param>
        /// <param name="filepath"></param>
        /// <param name="lineNumber"></param>
        public static void AddLog(string message,
                                  string details = "",
                                  [CallerFilePath] string filepath = "",
                                  [CallerLineNumber] int lineNumber = 0
                                  ) {
            AddLogGeneral(new LogItem_t(message, LogCode.GenericInfo, details, filepath, lineNumber));
        }


        /// <summary>
        /// adds an error. invokes an event that may trigger an alert to the user, so do not call from initialization! 
        /// </summary>
        /// <param name="message"></param>
        /// <param name="errorCode"></param>
        /// <param name="details"></param>
        /// <param name="filepath"></param>
        /// <param name="lineNumber"></param>
        public static void AddError(string message,
                                    LogCode errorCode,
                                    string details = "",
                                    [CallerFilePath] string filepath = "",
                                    [CallerLineNumber] int lineNumber = 0
                                    ) {
            AddLogGeneral(new LogItem_t(message, errorCode, details, filepath, lineNumber));
        }


        // used internally.
        public static void AddLogGeneral(LogItem_t newError) {
            // Items are ignored until CreateNewLog has run.
            if (errorList == null) return;

            lock (errorList) {
                errorList.Add(newError);
                
                // append log file
                try {
                    // File write errors are ignored so that logging never throws to the caller.
                    File.AppendAllLines(outputFile, new List<string> { newError.ToLogString() });

                } catch (Exception) { }
                
                // The lock is reentrant, so ScrubList taking it again on the same thread is
                // allowed.
                ScrubList(); // may not need to scrub every time
            }

            // tell display structures that there is something new to show
            NewErrorEvent?.Invoke(null, EventArgs.Empty);

            // check to see if we need a new log at the end of the call
            try {
                // When the file passes the size limit, a new timestamped file is started; the old
                // one is not deleted.
                var i = new FileInfo(outputFile);
                if (i.Length > MAX_FILE_SIZE) {
                    CreateNewLog();
                }

            } catch (Exception) { }
        }


        /// <summary>
        /// clears the errorList
        /// </summary>
        public static void Reset()
        {
            if (errorList == null) return;

            lock (errorList) {
                errorList.Clear();
            }
        }


        /// <summary>
        /// private method used to clear out errors spam
        /// tries to clear out ones that are expired, but will not exceed the MAX_ERROR_ENTRIES
        /// </summary>
        static private void ScrubList()
        {
            // should enforce that the list doesn't grow too large. ref O(n) bounded
            if(errorList == null) return;

            lock (errorList) {
                for (int i = errorList.Count - 1; i >= 0; --i) {
                    // Walks backwards so that removals do not shift the indices still to be
                    // visited; entries older than 600 s are dropped, and so are the oldest ones
                    // when the count exceeds 1000.
                    if (errorList[i].timestamp < (DateTime.Now.AddSeconds(-EXPIRATION_TIME)) || i < errorList.Count - MAX_ERROR_ENTRIES) {
                        errorList.Remove(errorList[i]);
                    }
                }
            }
        }
    }
}
