/*
 * Writes timestamped log lines to a per-run folder and echoes each one to the console. Init must
 * run first: it picks a new numbered subfolder for the day and sets the file path and minimum
 * level. The Debug, Info, Warning and Error methods, and LogException, all go through Log, which
 * drops messages below the configured level and writes the rest one at a time under a shared lock.
 */
using System;
using System.IO;
using System.Text;
using System.Runtime.CompilerServices;

namespace DeploymentTool.Utilities
{
    public static class Logger
    {
        /// <summary>
        /// Serializes formatting, the file append and the console write, so lines from different
        /// threads never interleave.
        /// </summary>
        private static object padLock = new object();
        private const string LogsSubfolder = "logs";
        public static string LogFileDir { get; private set; }
        private static LogLevels LogLevelFromCfg;
        private static string LogFilePath;

        public static void Init(string appId, string workingFolder, LogLevels logLevelFromCfg)
        {
            // Each call to Init gets its own folder under "<appId>_logs": if "yyyyMMdd_001" and
            // "yyyyMMdd_002" already exist for today, the loop stops at i = 3 and creates
            // "yyyyMMdd_003".
            var rootLogPath = Path.Combine(workingFolder, $"{appId}_logs");
            var i = 1;
            while (Directory.Exists(Path.Combine(rootLogPath, $"{DateTime.Now.ToString("yyyyMMdd")}_{i.ToString("000")}")))
            {
                i++;
            }

            LogFileDir = Path.Combine(rootLogPath, $"{DateTime.Now.ToString("yyyyMMdd")}_{i.ToString("000")}");
            Directory.CreateDirectory(LogFileDir);

            var fileName = $"{appId}_{DateTime.Now.ToString("yyyyMMdd")}.log";
            // Log appends to this path, so Init has to run before any message passes the level
            // filter.
            LogFilePath = Path.Combine(LogFileDir, fileName);

            LogLevelFromCfg = logLevelFromCfg;
        }

        /// <summary>
        /// Log debug message.
        /// </summary>
        public static void Debug(string message, [CallerMemberName] string memberName = "", [CallerFilePath] string sourceFilePath = "", [CallerLineNumber] int sourceLineNumber = 0)
        {
            Log(LogLevels.Debug, message, memberName, sourceFilePath, sourceLineNumber);
        }

        /// <summary>
        /// Log info message.
        /// </summary>
        public static void Info(string message, [CallerMemberName] string memberName = "", [CallerFilePath] string sourceFilePath = "", [CallerLineNumber] int sourceLineNumber = 0)
        {
            Log(LogLevels.Info, message, memberName, sourceFilePath, sourceLineNumber);
        }

        /// <summary>
        /// Log warning message.
        /// </summary>
        public static void Warning(string message, [CallerMemberName] string memberName = "", [CallerFilePath] string sourceFilePath = "", [CallerLineNumber] int sourceLineNumber = 0)
        {
            Log(LogLevels.Warning, message, memberName, sourceFilePath, sourceLineNumber);
        }

        /// <summary>
        /// Log error message.
        /// </summary>
        public static void Error(string message, [CallerMemberName] string memberName = "", [CallerFilePath] string sourceFilePath = "", [CallerLineNumber] int sourceLineNumber = 0)
        {
            Log(LogLevels.Error, message, memberName, sourceFilePath, sourceLineNumber);
        }


        private static void Log(LogLevels logLevel, string message, string memberName, string sourceFilePath, int sourceLineNumber)
        {
            // Relies on the enum's numeric order, so a configured level of Warning drops Debug and
            // Info.
            if (logLevel < LogLevelFromCfg) return;

            lock (padLock)
            {
                string formattedMessage = $@"{DateTime.Now:HH:mm:ss.fff} [{logLevel,-7}] - {message}";
                // Info and Error-or-above carry the full caller location, Warning carries only the
                // member name, and Debug carries none.
                if (logLevel == LogLevels.Info || logLevel >= LogLevels.Error)
                {
                    formattedMessage += $@" [Caller: {memberName} in {sourceFilePath} at line {sourceLineNumber}]";
                }
                else if (logLevel == LogLevels.Warning)
                {
                    formattedMessage += $@" [Caller: {memberName}]";
                }

                // The file is opened in append mode and closed again for every message, so nothing
                // stays buffered between calls.
                using (var sw = new StreamWriter(LogFilePath, true))
                {
                    sw.WriteLine(formattedMessage);
                }

                Console.WriteLine(formattedMessage);
            }
        }


        internal static void LogException(Exception e, string additionalInfos = "", [CallerMemberName] string memberName = "", [CallerFilePath] string sourceFilePath = "", [CallerLineNumber] int sourceLineNumber = 0)
        {
            // With no extra text, the exception's type name becomes the first line of the message.
            if(string.IsNullOrEmpty(additionalInfos))
                additionalInfos = e?.GetType().Name;

            Log(LogLevels.Error, $"{additionalInfos}\n{ToFlatStackTrace(e)}", memberName, sourceFilePath, sourceLineNumber);
        }
        public static string ToFlatStackTrace(Exception exception)
        {
            var sb = new StringBuilder();

            // Walks the InnerException chain from the outermost exception inward; a null exception
            // yields an empty string.
            while (exception != null)
            {
                sb.AppendLine(exception.Message);
                sb.AppendLine(exception.StackTrace);

                exception = exception.InnerException;
            }

            return sb.ToString();
        }
    }
}
