namespace Telvovio.DocConv.Common
{
    using System;
    using System.Text;

    /// <summary>
    /// Writes each line to standard error, stamped with the time, the severity and the prefix.
    /// Thread-safe: a timer thread writes to it too.
    /// </summary>
    public class GDocConvLog
    {
        private static readonly object WriteLock = new object();

        public string Prefix { get; set; }

        public void WriteLn(string text, LogSeverity severity)
        {
            Write(severity.ToString(), text);
        }

        public void WriteLn(string format, params object[] args)
        {
            Write("Info", string.Format(format, args));
        }

        public void WriteLn(string text, bool isError)
        {
            Write(isError ? "Error" : "Info", text);
        }

        public void WriteLn(Exception exception)
        {
            Write("Error", CreateExceptionLogMessage(exception));
        }

        /// <summary>
        /// The type, message and stack of the exception and of each inner one.
        /// </summary>
        public static string CreateExceptionLogMessage(Exception exception)
        {
            StringBuilder message = new StringBuilder();
            for (Exception e = exception; e != null; e = e.InnerException)
            {
                message.AppendLine($"{e.GetType().FullName}: {e.Message}").AppendLine(e.StackTrace);
            }
            return message.ToString().TrimEnd();
        }

        private void Write(string severity, string text)
        {
            lock (WriteLock)
            {
                Console.Error.WriteLine($"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} {severity} [{Prefix}] {text}");
            }
        }
    }
}
