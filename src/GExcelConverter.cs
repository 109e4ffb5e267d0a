/*
 * Converts Excel workbooks to PDF through Excel automation, using Excel instances held in a static
 * pool that all converters share. A conversion takes an instance from the pool and marks it in
 * use. It then opens the workbook read-only, switches the per-user PDF/A registry flag on, drops
 * automatic vertical page breaks and exports. Afterwards it restores the flag and closes the
 * workbook. Export errors are retried by message: a retry-later code gets up to five attempts, and
 * a save failure gets one more attempt with the flag off. On a timeout or thread abort the
 * instance is quit, killed and removed from the pool; InitExcel and DisposeProcess serve as the
 * pool's factory and disposer.
 */
namespace Telvovio.MSOffice.Interop
{
    using Telvovio.DocConv.Common;
    using Telvovio.ToPDF.Support;
    using Microsoft.Office.Interop.Excel;
    using Microsoft.Win32;
    using System;
    using System.Diagnostics;
    using System.Runtime.InteropServices;
    using System.Threading;

    public class GExcelConverter : IDisposable
    {
        /// <summary>
        /// Static, so every converter draws from the same set of Excel instances; the pool builds
        /// new ones with GetNewProcess and ends them with DisposeProcess.
        /// </summary>
        private static readonly GProcessPool<Application> ProcessPool = new GProcessPool<Application>(GetNewProcess, DisposeProcess);
        /// <summary>
        /// Holds the instance taken for the current or most recent conversion, so Dispose and the
        /// timeout and abort handlers know which Excel to end.
        /// </summary>
        private GApplicationProcess<Application> m_LastAppProcess;
        private readonly GDocConvLog m_Log = new GDocConvLog();

        public GExcelConverter(GDocConvLog debug)
        {
            // The given log replaces the one built by the field initializer and receives every
            // message this converter writes.
            this.m_Log = debug;
        }

        /// <summary>
        /// Writes value to the per-user LastISO19005-1 registry value for the installed Office
        /// version and returns the earlier value in last. If the value was absent, last is 1; if
        /// the key cannot be found, last is 0. Errors are only logged, so a conversion never fails
        /// here.
        /// </summary>
        private void TrySetExcelIsoCompliance(int value, out int last)
        {
            // Stays 0 when Excel is not detected, no key opens or reading fails, so a later
            // restore with that value writes 0.
            last = 0;
            try
            {
                string version;
                if (new GSystemInformation(this.m_Log).IsOfficeProductInstalled(OfficeProduct.Excel, out version))
                {
                    // Three places are tried in turn: the usual per-user path, the Wow6432Node
                    // path, then the usual path again through the explicit 64-bit registry view;
                    // the first that opens is used.
                    RegistryKey key = Registry.CurrentUser.OpenSubKey($@"Software\Microsoft\Office\{version}\Common\FixedFormat", RegistryKeyPermissionCheck.ReadWriteSubTree, System.Security.AccessControl.RegistryRights.FullControl);
                    if (key == null)
                    {
                        key = Registry.CurrentUser.OpenSubKey($@"Software\Wow6432Node\Microsoft\Office\{version}\Common\FixedFormat", RegistryKeyPermissionCheck.ReadWriteSubTree, System.Security.AccessControl.RegistryRights.FullControl);
                    }
                    if (key == null)
                    {
                        // Disposing the base key here leaves the subkey opened from it usable
                        // below.
                        using (RegistryKey baseKey = RegistryKey.OpenBaseKey(Microsoft.Win32.RegistryHive.CurrentUser, RegistryView.Registry64))
                        {
                            key = baseKey.OpenSubKey($@"Software\Microsoft\Office\{version}\Common\FixedFormat", RegistryKeyPermissionCheck.ReadWriteSubTree, System.Security.AccessControl.RegistryRights.FullControl);
                        }
                    }
                    if (key != null)
                    {
                        // An absent value is reported as 1, so the restore after export writes 1
                        // rather than removing the value.
                        if (key.GetValue("LastISO19005-1") == null)
                        {
                            last = 1;
                        }
                        else
                        {
                            // A value that is not a DWORD makes this cast throw; the catch logs
                            // it, last stays 0 and nothing is written.
                            last = (int) key.GetValue("LastISO19005-1");
                        }
                        key.SetValue("LastISO19005-1", value, RegistryValueKind.DWord);
                        key.Close();
                    }
                }
            }
            catch (Exception exception)
            {
                this.m_Log.WriteLn(exception);
            }
        }

        public void Dispose()
        {
            // Quits and kills the Excel instance used by the last conversion; errors are logged,
            // not thrown.
            DisposeProcess(this.m_LastAppProcess, this.m_Log);
        }

        private static GApplicationProcess<Application> GetNewProcess()
        {
            uint processId;
            // A fresh log is created because this static factory has no converter's log to use.
            Application application = InitExcel(new GDocConvLog(), out processId);
            return new GApplicationProcess<Application>(Process.GetProcessById((int) processId), application);
        }

        private static void DisposeProcess(GApplicationProcess<Application> process, GDocConvLog log)
        {
            try
            {
                // After a first disposal Application is null, so disposing the same entry again
                // does nothing.
                if (process.Application == null)
                {
                    return;
                }
                if (process.Process == null || process.Process.HasExited)
                {
                    return;
                }
                try
                {
                    log.WriteLn("Application.Quit", LogSeverity.Debug);
                    // Quit runs under CallWithTimeout with a limit of 5000; the process is then
                    // killed by id whether Quit returned or not.
                    GProcessCommon.CallWithTimeout(() => ((_Application) process.Application).Quit(), 5000, log);
                    GProcessCommon.TryToKillProcessById(process.Process.Id, log, "Excel");
                }
                catch (Exception exception)
                {
                    log.WriteLn(exception);
                    // If Quit throws, the kill is still attempted.
                    GProcessCommon.TryToKillProcessById(process.Process.Id, log, "Excel");
                }
                finally
                {
                    try
                    {
                        // Runs even after a failed kill, dropping the COM reference; Application
                        // is then nulled so later calls stop at the first check.
                        Marshal.ReleaseComObject(process.Application);
                    }
                    catch (Exception exception)
                    {
                        log.WriteLn(exception);
                    }
                    process.Application = null;
                }
            }
            catch (Exception exception)
            {
                log.WriteLn(exception);
            }
        }

        private static GApplicationProcess<Application> GetApplicationFromPool()
        {
            return ProcessPool.GetProcess(false);
        }

        internal void ExcelToPdf(string sourceXls, string convertedFile, int timeoutSeconds)
        {
            this.m_Log.WriteLn("GMSOFile2Pdf.ExcelToPdf", LogSeverity.Debug);
            // Cleared first so that, if taking an instance from the pool fails, the catch blocks
            // below don't end the previous conversion's instance.
            this.m_LastAppProcess = null;
            try
            {
                object missing = Type.Missing;
                object pdfFile = convertedFile;
                object trueValue = true;
                this.m_Log.WriteLn("ExcelApp.Workbooks.Open", LogSeverity.Debug);
                this.m_LastAppProcess = GetApplicationFromPool();
                this.m_Log.WriteLn("Process obtained: " + this.m_LastAppProcess.Process.Id, LogSeverity.Debug);
                try
                {
                    Application application = this.m_LastAppProcess.Application;
                    // Marked before opening; the finally below clears the mark even when opening
                    // or export throws.
                    this.m_LastAppProcess.IsInUse = true;
                    // Arguments follow Workbooks.Open order: the third, ReadOnly, and the seventh,
                    // IgnoreReadOnlyRecommended, are true; the rest keep Excel's defaults.
                    Workbook wb = application.Workbooks.Open(sourceXls, missing, trueValue, missing, missing, missing, trueValue, missing, missing, missing, missing, missing, missing, missing, missing);
                    this.m_Log.WriteLn("Workbooks count: {0}", application.Workbooks.Count);
                    this.m_Log.WriteLn("TrySetExcleIsoCompliance", LogSeverity.Debug);
                    int last = 0;
                    // Turns the PDF/A flag on for the export and keeps the earlier value in last
                    // for the restore in the finally.
                    this.TrySetExcelIsoCompliance(1, out last);
                    try
                    {
                        bool retry = false;
                        int attemptsLeft = 5;
                        // The loop runs once more only when retry is set by a retryable error. A
                        // successful export clears it and leaves the loop.
                        do
                        {
                            try
                            {
                                // Runs again on each retry. Sheets that are not worksheets, such
                                // as chart sheets, give null here and are skipped.
                                foreach (object sheet in wb.Sheets)
                                {
                                    _Worksheet worksheet = sheet as _Worksheet;
                                    // Only the first vertical break is checked, and only when it
                                    // is automatic; manual breaks are kept.
                                    if (worksheet != null && worksheet.VPageBreaks.Count > 0 && worksheet.VPageBreaks[1].Type == XlPageBreak.xlPageBreakAutomatic)
                                    {
                                        try
                                        {
                                            this.m_Log.WriteLn("Try to drag off page breaks", LogSeverity.Debug);
                                            // A failure to drag the break off is logged and the
                                            // export goes on.
                                            worksheet.VPageBreaks[1].DragOff(XlDirection.xlToRight, 1);
                                        }
                                        catch (Exception exception)
                                        {
                                            this.m_Log.WriteLn("failed to drag off page breaks", LogSeverity.Debug);
                                            this.m_Log.WriteLn(exception);
                                        }
                                    }
                                }
                                this.m_Log.WriteLn("ExcelApp.ActiveWorkbook.ExportAsFixedFormat", LogSeverity.Debug);
                                // Writes the PDF to convertedFile with Excel's defaults for the
                                // other options; the registry flag set above is in effect here.
                                wb.ExportAsFixedFormat(XlFixedFormatType.xlTypePDF, pdfFile, missing, missing, missing, missing, missing, missing, missing);
                                retry = false;
                            }
                            catch (Exception exportError)
                            {
                                // Errors carrying this code are retried after a one-second pause:
                                // attemptsLeft goes 5, 4, 3, 2, 1, 0, so the fifth such failure is
                                // thrown, giving five export attempts in all.
                                if (exportError.Message.Contains("0x8001010A"))
                                {
                                    retry = true;
                                    attemptsLeft--;
                                    if (attemptsLeft <= 0)
                                    {
                                        throw exportError;
                                    }
                                    Thread.Sleep(1000);
                                    // In a do-while, continue jumps to the while test, which sees
                                    // retry true and loops.
                                    continue;
                                }
                                // A save failure is recognised by its message text in the listed
                                // variants; any other error ends the loop and is rethrown.
                                if (exportError.Message.Contains("Dokument nebyl uložen. Možné příčiny: Dokument je otevřen nebo došlo při ukládání k chybě.") || exportError.Message.Contains("Document not saved. The file may be open, or an error may have been encountered while saving") || exportError.Message.Contains("Document not saved. The document may be open, or an error may have been encountered when saving."))
                                {
                                    retry = true;
                                    attemptsLeft--;
                                    if (attemptsLeft <= 0)
                                    {
                                        throw exportError;
                                    }
                                    // Clamping to 1 allows one more attempt: from 5 the first save
                                    // failure leaves 4, clamped to 1, and a second failure reaches
                                    // 0 and is thrown.
                                    if (attemptsLeft > 1)
                                    {
                                        attemptsLeft = 1;
                                    }
                                    // The retry runs with the PDF/A flag off; the value returned
                                    // in previous is not used.
                                    this.TrySetExcelIsoCompliance(0, out int previous);
                                }
                                else
                                {
                                    retry = false;
                                    throw exportError;
                                }
                            }
                        }
                        while (retry);
                    }
                    finally
                    {
                        this.m_Log.WriteLn("TrySetExcleIsoCompliance", LogSeverity.Debug);
                        // Put back the value saved before the export, also when it throws. If a save
                        // failure had switched PDF/A off, this also restores it. The workbook is closed
                        // either way, so none stays open in the pooled instance.
                        this.TrySetExcelIsoCompliance(last, out last);
                        this.m_Log.WriteLn("ExcelApp.ActiveWorkbook.Close", LogSeverity.Debug);
                        ((_Workbook) wb).Close(false, missing, missing);
                    }
                    this.m_Log.WriteLn("Workbooks count: {0}", application.Workbooks.Count);
                }
                finally
                {
                    // Cleared on every path, including errors, so the instance is not left marked
                    // busy.
                    this.m_LastAppProcess.IsInUse = false;
                }
            }
            catch (ThreadAbortException exception)
            {
                this.m_Log.WriteLn("Thread aborted!", LogSeverity.Debug);
                this.m_Log.WriteLn(exception);
                // Null when the abort came before an instance was taken from the pool.
                if (this.m_LastAppProcess != null)
                {
                    // The instance may be mid-call, so it is quit and killed, then removed from
                    // the pool instead of being reused.
                    DisposeProcess(this.m_LastAppProcess, this.m_Log);
                    ProcessPool.RemoveProcess(this.m_LastAppProcess);
                }
            }
            catch (TimeoutException exception)
            {
                this.m_Log.WriteLn("Thread aborted!", LogSeverity.Debug);
                this.m_Log.WriteLn(exception);
                if (this.m_LastAppProcess != null)
                {
                    // Same clean-up as for an abort, so an Excel that timed out is not handed to
                    // later conversions.
                    DisposeProcess(this.m_LastAppProcess, this.m_Log);
                    ProcessPool.RemoveProcess(this.m_LastAppProcess);
                }
                // No PDF was written: the caller is told of the timeout.
                throw;
            }
            catch (Exception exception)
            {
                // Other errors are logged and rethrown; the instance stays in the pool.
                this.m_Log.WriteLn(exception);
                throw;
            }
        }

        private static Application InitExcel(GDocConvLog log, out uint processId)
        {
            // Process lists taken before and after creating Excel let the new process be found
            // when the window handle gives no id.
            Process[] previousProcesses = Process.GetProcessesByName("EXCEL");
            Application application = new ApplicationClass();
            Process[] currentProcesses = Process.GetProcessesByName("EXCEL");
            // The id comes from the owner of Excel's main window; processId is unsigned, so the
            // check below catches only 0.
            Win32.GetWindowThreadProcessId(new IntPtr(application.Hwnd), out processId);
            log.WriteLn("Excel application started. Process id: {0}", processId);
            if (processId <= 0)
            {
                foreach (Process process in currentProcesses)
                {
                    // The first EXCEL process absent from the earlier snapshot is taken as the new
                    // one.
                    if (Array.Find(previousProcesses, item => item.Id == process.Id) == null)
                    {
                        processId = (uint) process.Id;
                        log.WriteLn("Process id: {0}", processId);
                        break;
                    }
                }
            }
            log.WriteLn("ScreenUpdating", LogSeverity.Debug);
            // Screen updates, visibility and alerts are turned off so the instance runs hidden and
            // alerts don't open dialogs that wait for a user.
            application.ScreenUpdating = false;
            log.WriteLn("Visible", LogSeverity.Debug);
            application.Visible = false;
            log.WriteLn("DisplayAlerts", LogSeverity.Debug);
            application.DisplayAlerts = false;
            log.WriteLn($"Excel Application {(application != null ? "initialised" : "NOT initialised")}", LogSeverity.Debug);
            MessageFilter.Register();
            log.WriteLn("MessageFilter registered", LogSeverity.Debug);
            return application;
        }
    }
}
