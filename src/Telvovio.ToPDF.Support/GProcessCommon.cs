namespace Telvovio.ToPDF.Support
{
    using System;
    using System.Diagnostics;
    using System.Linq;
    using System.Runtime.ExceptionServices;
    using System.Threading;
    using Telvovio.DocConv.Common;

    public static class GProcessCommon
    {
        /// <summary>
        /// Runs the action on a new STA thread (COM's message filter needs one) and waits for it.
        /// Past the time the thread is aborted and TimeoutException is thrown; an exception of the
        /// action is thrown again as itself.
        /// </summary>
        public static void CallWithTimeout(Action action, int timeoutMs, GDocConvLog log)
        {
            ExceptionDispatchInfo error = null;
            Thread thread = new Thread(() =>
            {
                try
                {
                    action();
                }
                catch (Exception e)
                {
                    error = ExceptionDispatchInfo.Capture(e);
                }
            });
            thread.SetApartmentState(ApartmentState.STA);
            thread.Start();
            if (!thread.Join(timeoutMs))
            {
                log?.WriteLn($"The call did not end within {timeoutMs} ms: aborting it", LogSeverity.Info);
                thread.Abort();
                throw new TimeoutException($"The call did not end within {timeoutMs} ms.");
            }
            error?.Throw();
        }

        /// <summary>
        /// Kills the process with that id if one runs; the name is for the log. Never throws.
        /// </summary>
        public static void TryToKillProcessById(int id, GDocConvLog log, string name)
        {
            try
            {
                Process process = Process.GetProcessById(id);
                if (!process.HasExited)
                {
                    log?.WriteLn($"Killing {name} process {id}", LogSeverity.Info);
                    process.Kill();
                    process.WaitForExit(5000);
                }
            }
            catch (Exception e)
            {
                log?.WriteLn($"{name} process {id} not killed: {e.Message}", LogSeverity.Debug);
            }
        }

        public static void TryKillProcess(int id)
        {
            TryToKillProcessById(id, null, "");
        }

        /// <summary>
        /// The id of the process owning a visible top-level window with exactly that title, else 0.
        /// </summary>
        public static int GetProcessIdByWindowTitle(string title)
        {
            Win32.WindowInfo window = Win32.GetAllWindows(true).FirstOrDefault(w => w.Title == title);
            if (window == null)
            {
                return 0;
            }
            Win32.GetWindowThreadProcessId(window.Handle, out uint processId);
            return (int) processId;
        }
    }
}
