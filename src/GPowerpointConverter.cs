namespace Telvovio.MSOffice.Interop
{
    using Telvovio.DocConv.Common;
    using Telvovio.ToPDF.Support;
    using Microsoft.Office.Core;
    using Microsoft.Office.Interop.PowerPoint;
    using System;
    using System.Diagnostics;

    public class GPowerpointConverter
    {
        private readonly GDocConvLog m_Log;

        public GPowerpointConverter(GDocConvLog debug)
        {
            this.m_Log = debug;
        }

        /// <summary>
        /// Starts a new application for this file only, saves the presentation as PDF and quits the
        /// application within 5000 ms; its process is killed if it still runs afterwards. The
        /// process list is taken before and after the start so the process id can be found.
        /// </summary>
        public void ConvertToPdf(string sourceFile, string convertedFile)
        {
            this.m_Log.WriteLn("GPowerpointConverter.ConvertToPdf", LogSeverity.Debug);
            Process[] previousProcesses = Process.GetProcessesByName("POWERPNT");
            Application application = new ApplicationClass();
            Process process = Array.Find(Process.GetProcessesByName("POWERPNT"), item => Array.Find(previousProcesses, previous => previous.Id == item.Id) == null);
            this.m_Log.WriteLn("PowerPoint application started. Process id: {0}", process != null ? process.Id : 0);
            try
            {
                MessageFilter.Register();
                this.m_Log.WriteLn("MessageFilter registered", LogSeverity.Debug);
                this.m_Log.WriteLn("Presentations.Open", LogSeverity.Debug);
                Presentation presentation = application.Presentations.Open(sourceFile, MsoTriState.msoTrue, MsoTriState.msoTrue, MsoTriState.msoFalse);
                this.m_Log.WriteLn("Presentation.SaveAs", LogSeverity.Debug);
                presentation.SaveAs(convertedFile, PpSaveAsFileType.ppSaveAsPDF, MsoTriState.msoFalse);
                this.m_Log.WriteLn("Presentation.Close", LogSeverity.Debug);
                presentation.Close();
            }
            finally
            {
                try
                {
                    this.m_Log.WriteLn("Application.Quit", LogSeverity.Debug);
                    GProcessCommon.CallWithTimeout(() => application.Quit(), 5000, this.m_Log);
                }
                catch (Exception exception)
                {
                    this.m_Log.WriteLn(exception);
                }
                if (process != null)
                {
                    GProcessCommon.TryToKillProcessById(process.Id, this.m_Log, "PowerPoint");
                }
                MessageFilter.Revoke();
                this.m_Log.WriteLn("MessageFilter revoked", LogSeverity.Debug);
            }
        }
    }
}
