namespace Telvovio.DocConv.Common
{
    using System;
    using System.IO;
    using System.Linq;
    using System.Threading;

    public static class GDCCommon
    {
        /// <summary>
        /// Runs the action; when it throws and the message contains one of the strings, waits and
        /// tries again, up to attempts tries in all, then throws the last error. Any other error is
        /// thrown at once. The log may be null.
        /// </summary>
        public static void DoActionWithRetry(Action action, TimeSpan wait, GDocConvLog log, int attempts, string[] retryWhenMessageContains)
        {
            for (int attempt = 1; ; attempt++)
            {
                try
                {
                    action();
                    return;
                }
                catch (Exception e) when (attempt < attempts && retryWhenMessageContains.Any(text => e.Message.Contains(text)))
                {
                    log?.WriteLn($"Attempt {attempt} of {attempts} failed, retrying: {e.Message}", LogSeverity.Info);
                    Thread.Sleep(wait);
                }
            }
        }

        /// <summary>
        /// Deletes the file; a failure is logged (the log may be null) and never thrown.
        /// </summary>
        public static void TryDeleteFile(string path, GDocConvLog log)
        {
            try
            {
                File.Delete(path);
            }
            catch (Exception e)
            {
                log?.WriteLn(e);
            }
        }
    }
}
