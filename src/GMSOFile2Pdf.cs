/*
 * Converts word-processing files, Outlook messages, spreadsheets, presentations and images to PDF
 * by driving Office applications through COM interop. The ToPdf overloads check the extension and
 * can wrap Convert in a timeout. Convert then picks a route by extension: MSG files are saved as
 * .doc by Outlook and then passed to Word, word-processing types go to Word, spreadsheets go to
 * GExcelConverter, images are placed in a new Word document, and presentations go to
 * GPowerpointConverter. One Word instance and its process id sit in static fields, guarded by
 * Lock, and are reused across conversions. While a document opens, a timer presses OK buttons in
 * Word windows and watches for corrupt-file text. Initialise must run first, because it sets the
 * log the conversion methods write to and hooks process exit so the started Office processes get
 * quit or killed.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;
using Telvovio.DocConv.Common;
using Telvovio.General;
using Telvovio.ToPDF.Support;
using Microsoft.Office.Interop.Excel;
using Microsoft.Office.Interop.Outlook;
using Microsoft.Office.Interop.Word;
using _Document = Microsoft.Office.Interop.Word._Document;
using Application = Microsoft.Office.Interop.Word.Application;
using Document = Microsoft.Office.Interop.Word.Document;
using Range = Microsoft.Office.Interop.Word.Range;
using Exception = System.Exception;
using Process = System.Diagnostics.Process;

namespace Telvovio.MSOffice.Interop
{
    /// <summary>
    /// A conversion plugin whose instances share the static Word and Outlook state. Per-instance
    /// state covers the log, the timeout, the lazily created Excel converter and the handoff fields
    /// between the window-watching timer and the converting thread.
    /// </summary>
    public class GMSOFile2Pdf : GConversionPlugin, IGExternalConverter, IDisposable
    {
        #region Instance properties

        /// <summary>
        /// Extensions are held upper-case and without the dot, because IsSupportedType and Convert
        /// upper-case and strip the dot before calling Contains. The four lists share no entry, so
        /// the order in which Convert tests them does not change the route.
        /// </summary>
        private List<string> moDocSupportedTypesArray = new List<string> { "DOC", "DOCX", "HTM", "HTML", "RTF", "TXT", "MHT", "EML", "ODT", "DOTM", "DOCM", "DOT", "DOTX" };
        
        /// <summary>
        /// Extensions handed to GExcelConverter.ExcelToPdf together with the current Timeout.
        /// </summary>
        private List<string> moXlsSupportedTypesArray = new List<string> { "XLS", "XLSX", "XLSM", "XLSB", "CVS", "XLA", "CSV", "ODS" };
        
        /// <summary>
        /// Extensions handled by ImageToPdf. TIF and TIFF are split into pages there, and every
        /// other type is inserted as a single picture.
        /// </summary>
        private List<string> moImgSupportedTypesArray = new List<string> { "BMP", "GIF", "JPG", "JPE", "PNG", "JPEG", "TIF", "TIFF" };
        
        /// <summary>
        /// Extensions handed to a new GPowerpointConverter for each conversion.
        /// </summary>
        private List<string> moPowerPointSupportedTypesArray = new List<string>() { "PPT", "PPTX" };
        
        /// <summary>
        /// Timeout of conversion in seconds
        /// </summary>
        private int m_nTimeout;

        /// <summary>
        /// Log file
        /// </summary>
        private GDocConvLog m_oLog;

        /// <summary>
        /// Shared by every instance of the class. InitWord returns it while the recorded Word
        /// process is still running, and TextToPdf sets it to null after a failed conversion so the
        /// next call starts a fresh Word.
        /// </summary>
        private static dynamic m_WordApp;
        /// <summary>
        /// Replaced by the result of InitOutlook on each MSG conversion. CloseApps quits whatever
        /// it refers to at process exit.
        /// </summary>
        private static Microsoft.Office.Interop.Outlook.Application m_OutlookApp;
        /// <summary>
        /// Created on the first spreadsheet conversion and reused after that. Done(true) disposes
        /// it.
        /// </summary>
        private GExcelConverter m_ExcelConverter;
        /// <summary>
        /// Written by OpenWordDocument and polled by IsDocumentOpened. TextToPdf resets it to null
        /// in its finally block so a later conversion never sees a stale document.
        /// </summary>
        private Document m_OpenedWordDoc;
        /// <summary>
        /// Log and error slots that hand data between the timer thread running
        /// WordWindowsTimerDelegate and the thread inside OpenWordDocument. OpenWordDocument sets
        /// the log and clears the error before it starts the timer.
        /// </summary>
        private GDocConvLog m_TimerLog;
        private GException m_TimerError;

        /// <summary>
        /// Serialises InitWord, so concurrent conversions cannot each create or quit the shared
        /// Word instance.
        /// </summary>
        private static readonly object Lock = new object();
        /// <summary>
        /// Passed as the last argument to every DoActionWithRetry call in this class.
        /// </summary>
        private static string[] WordExcContainForRetry = new string[] { "0x8001010A" };
        /// <summary>
        /// Stays -1 until InitWord identifies the process it started. CloseApps passes this id to
        /// TryToKillProcessById at process exit.
        /// </summary>
        private static int m_CurrentWordProcessId = -1;
        /// <summary>
        /// Stays -1 until InitOutlook identifies a new Outlook process. CloseApps kills it only
        /// when the value is above zero.
        /// </summary>
        private static int m_CurrentOutlookProcessId = -1;

        /// <summary>
        /// Boxed values, because the Word interop methods take their optional arguments as ref
        /// object. Type.Missing marks an argument as omitted.
        /// </summary>
        private object Unknown = Type.Missing;
        private object SaveChanges = false;
        private object OriginalFormat = WdOriginalFormat.wdWordDocument;
        private object RouteDocument = false;
        /// <summary>
        /// Boxed booleans passed by ref to Documents.Open and Document.Close.
        /// </summary>
        private object FALSE = false;
        private object TRUE = true;

        #endregion

        #region low level operations with MS Office

        [DllImport("user32.dll")]
        static extern int GetWindowThreadProcessId(int hWnd, out int lpdwProcessId);

        #endregion
        
        #region Constructor & Destructor

        /// <summary>
        /// Delegates to Done(true), which disposes the Excel converter and revokes the message
        /// filter. It does not quit Word or Outlook; CloseApps does that at process exit, and
        /// TextToPdf does it after a failure.
        /// </summary>
        public void Dispose()
        {
            Done(true);
        }

        #endregion

        #region Public properties
        
        /// <summary>
        /// Get or sets max timeout for single conversion. If received 0, maximal timeout is considered
        /// </summary>
        public int Timeout
        {
            // The value is in seconds. ToPdf(string, string) multiplies it by 1000 for
            // CallWithTimeout, and TextToPdf uses 30 seconds as its open limit when the value is
            // 0.
            get { return m_nTimeout; }
            set { m_nTimeout = value; }
        }
        
        #endregion

        void IGExternalConverter.SetParam(int type, string value)
        {
            // Explicit interface implementation that forwards unchanged to the base plugin.
            base.SetParam(type, value);
        }

        #region Initialisation

        /// <summary>
        /// Creates instance of outlook application
        /// </summary>
        /// <param name="log"></param>
        /// <param name="process">Returns application process</param>
        /// <returns></returns>
        private Microsoft.Office.Interop.Outlook.Application InitOutlook(GDocConvLog log, out Process process)
        {
            // Finds the Outlook process it started by listing OUTLOOK processes before and after
            // creating ApplicationClass. An id counts as new only if it is missing from the
            // earlier list and the count grew by exactly one. For example, with 2 processes before
            // and 3 after, the one new id is chosen. If another Outlook appears at the same time
            // and the count reaches 4, nothing is chosen, process stays null, and
            // m_CurrentOutlookProcessId keeps its earlier value.
            try
            {
                process = null;

                Microsoft.Office.Interop.Outlook.Application OutlookApp;
                
                try
                {
                    Process[] prevProcesses = Process.GetProcessesByName("OUTLOOK");

                    OutlookApp = new Microsoft.Office.Interop.Outlook.ApplicationClass();

                    Process[] currProcesses = Process.GetProcessesByName("OUTLOOK");

                    foreach (Process curr in currProcesses)
                    {
                        bool found = false;
                        foreach (Process prev in prevProcesses)
                        {
                            if (curr.Id == prev.Id)
                            {
                                found = true;
                            }
                        }
                        // The count condition blocks any match whenever more than one process
                        // appeared, even if one of them is the new one.
                        if (!found && prevProcesses.Length == currProcesses.Length - 1)
                        {
                            process = curr;
                            m_CurrentOutlookProcessId = process.Id;
                            break;
                        }
                    }
                }
                catch (Exception e)
                {
                    // A server start failure, recognised by this text in the message, is rethrown
                    // as a GException built from resource codes. Any other error is logged and
                    // rethrown as it was, and the outer catch logs it a second time.
                    if (e.Message.Contains("0x80080005 (CO_E_SERVER_EXEC_FAILURE)"))
                    {
                        throw new GException(29500002, 29550004);
                    }
                    
                    log.WriteLn("Failed to create instance of Outlook: {0}", e.Message);
                    throw;
                }
                
                // Only reached after construction succeeded; a failure would have rethrown above.
                log.WriteLn("Outlook Application {0}", OutlookApp != null?"initialised":"NOT initialised");

                return OutlookApp;
            }
            catch (Exception e)
            {
                log.WriteLn("Failed to init OUTLOOK: {0}", e.Message);
                throw;
            }
        }

        /// <summary>
        /// Creates instance of word
        /// </summary>
        /// <param name="log"></param>
        /// <param name="process">Return app process</param>
        /// <returns></returns>
        private static Application InitWord(GDocConvLog log, out Process process)
        {
            // Reuse path: if a Word instance is cached and its recorded process is still running,
            // it is returned without any further setup. GetProcessById throws when no process has
            // that id (including the initial -1), so the lookup failure is only logged and control
            // falls through to quitting and recreating Word.
            lock (Lock)
            {
                try
                {
                    process = null;

                    if (m_WordApp != null)
                    {
                        log.WriteLn("Word app already initialized",LogSeverity.Info);

                        try
                        {
                            Process wordProcess = Process.GetProcessById(m_CurrentWordProcessId);

                            if (wordProcess != null && !wordProcess.HasExited)
                            {
                                process = wordProcess;
                                return m_WordApp;
                            }
                        }
                        catch (Exception e)
                        {
                            log.WriteLn("Failed to get word process: {0}", e.Message);
                        }

                        // The cached instance is not reused, so it is quit before a new one takes
                        // its place and no hidden Word is left running.
                        TryQuitWord(log);
                    }

                    try
                    {
                        // Identifies the new WINWORD process in two ways. The first uses a window
                        // caption set to a fresh GUID: the window is made visible just long enough
                        // for GetProcessIdByWindowTitle to find its process, then hidden again.
                        // The second is the same before/after process count used for Outlook.
                        Process[] previousWordProcesses = Process.GetProcessesByName("WINWORD");

                        m_WordApp = new Microsoft.Office.Interop.Word.ApplicationClass();

                        string guid = Guid.NewGuid().ToString();
                        m_WordApp.Caption = guid;
                        m_WordApp.Visible = true;
                        int windowProcId = GProcessCommon.GetProcessIdByWindowTitle(guid);
                        m_WordApp.Visible = false;

                        Process[] currentWordProcesses = Process.GetProcessesByName("WINWORD");

                        foreach (Process curr in currentWordProcesses)
                        {
                            bool found = false;
                            foreach (Process prev in previousWordProcesses)
                            {
                                if (curr.Id == prev.Id)
                                {
                                    found = true;
                                }
                            }
                            if (!found)
                            {
                                // A new id is accepted if it owns the GUID window, or if exactly
                                // one WINWORD process appeared. With 1 process before, 2 after and
                                // a matching window, the second id is recorded in
                                // m_CurrentWordProcessId.
                                if (curr.Id == windowProcId || previousWordProcesses.Length == currentWordProcesses.Length - 1)
                                {
                                    process = curr;
                                    m_CurrentWordProcessId = process.Id;
                                    break;
                                }
                            }
                        }
                    }
                    catch (Exception e)
                    {
                        log.WriteLn("Failed to create instance of WORD: {0}", e.Message);
                        throw;
                    }

                    try
                    {
                        // Auto macros are disabled before any document is opened in this instance,
                        // and a failure here aborts initialisation through the outer catch, which
                        // quits Word.
                        m_WordApp.WordBasic.DisableAutoMacros();
                    }
                    catch (Exception e)
                    {
                        log.WriteLn("Failed to disable macros: {0}", e.Message);
                        throw;
                    }

                    log.WriteLn("Word Application {0}", m_WordApp != null?"initialised":"NOT initialised");
                    
                    // Hidden again after construction, and DisplayAlerts is set next, so that
                    // dialogs do not block the automation.
                    m_WordApp.Visible = false;

                    log.WriteLn("DisplayAlerts",LogSeverity.Info);
                    // Disable alerts. - in case open dialogs MUST not to be shown! And still macros are disabled for documents.
                    m_WordApp.DisplayAlerts = WdAlertLevel.wdAlertsNone;

                    m_WordApp.ScreenUpdating = true;

                    // The Word version is read again here only to decide on PrintDrawingObjects.
                    // That option is set for every supported major version except those whose
                    // version string starts with "12".
                    int[] supportedMajorVersions = new[] { 12, 14, 15, 16 };
                    string version;
                    
                    new GSystemInformation(log).IsOfficeProductInstalled(OfficeProduct.Word,supportedMajorVersions, out version);
                    
                    if (!version.StartsWith("12"))
                    {
                        m_WordApp.Options.PrintDrawingObjects = true;
                    }

                    log.WriteLn("MessageFilter.Register",LogSeverity.Info);
                    // The filter is registered only when a new Word instance is created; the reuse
                    // path returns before this point. Every Done overload revokes it.
                    MessageFilter.Register();
                    log.WriteLn("MessageFilter registered",LogSeverity.Info);

                    return m_WordApp;
                }
                catch (Exception e)
                {
                    log.WriteLn("Failed to init WORD: {0}", e.Message);

                    // Any failure after construction quits the partly set-up Word before
                    // rethrowing, so a hidden Word is not left behind by this call.
                    if (m_WordApp != null)
                    {
                        TryQuitWord(log);
                    }

                    throw;
                }
            }
        }

        /// <summary>
        /// Quits the cached Word instance; a failure is only logged.
        /// </summary>
        private static void TryQuitWord(GDocConvLog log)
        {
            try
            {
                // Leaves m_WordApp set. The reuse path in InitWord assigns a new instance straight
                // afterwards.
                m_WordApp.Quit();
            }
            catch (Exception qe)
            {
                log.WriteLn("Failed to quit WORD: {0}", qe.Message);
            }
        }

        #endregion

        #region Destroying Environment

        public bool Initialise(out string errorText, GDocConvLog log)
        {
            // The log is stored first, because ToPdf, Convert and the Done overloads write to
            // m_oLog and assume it is set. Each call to Initialise also adds one more ProcessExit
            // handler.
            m_oLog = log;
            log.Prefix = "MSOffice";
            
            log.WriteLn("Initializing MS Office plugin",LogSeverity.Info);
            //gexcel objects initialized when first pdf conversion occurs
            AppDomain.CurrentDomain.ProcessExit += StaticDispose;

            errorText = "";
            string version;

            // Succeeds only when both Word and Excel report a supported major version. Otherwise
            // the caller gets resource text as its error and false.
            bool ok = ValidOfficeVersion(out version, log);
            if (ok)
            {
                return true;
            }

            errorText = GResources.GetResourceText(29550001);

            return false;
        }
        
        /// <summary>
        /// If external converter will be buggy, then we can not properly close MS Word application process (which is MS Office creating by default...).
        /// This is br important during shut down procedures - Windows dos not care about managed application domains etc. Thus the plug in can not be considered
        /// as server application which is run all the time. So, any process it creates during runtime should be terminated properly
        /// </summary>
        private static void CloseApps()
        {
            // Runs at process exit, so every failure is swallowed. Each quit goes through
            // DoActionWithRetry with a 1-second wait and a count of 5.
            if (m_WordApp != null)
            {
                try
                {
                    GDCCommon.DoActionWithRetry(() => m_WordApp.Quit(), TimeSpan.FromSeconds(1), null, 5, WordExcContainForRetry);
                }
                catch
                {
                    ;
                }
            }

            if (m_OutlookApp != null)
            {
                try
                {
                    GDCCommon.DoActionWithRetry(() => m_OutlookApp.Quit(), TimeSpan.FromSeconds(1), null, 5, WordExcContainForRetry);
                }
                catch
                {
                    ;
                }
            }
            
            // if quit of App did not succeeded, need to kill the process by its id - atleast the one, which was started by us
            // - hope, user did not started his won word during runtime ;)
            // - need to create new log due to possible closing activity related to closed file logger..;)
            GDocConvLog log = new GDocConvLog();

            // Attempted whether or not Quit succeeded, using the id recorded by InitWord, which is
            // -1 if no Word process was ever identified.
            GProcessCommon.TryToKillProcessById(m_CurrentWordProcessId, log, "Word");

            // Outlook is killed only if InitOutlook recorded an id; otherwise the value is still
            // -1 and the call is skipped.
            if (m_CurrentOutlookProcessId > 0)
            {
                GProcessCommon.TryToKillProcessById(m_CurrentOutlookProcessId, log, "Outlook");
            }
        }

        private static void StaticDispose(object sender, System.EventArgs e)
        {
            // Hooked to AppDomain.ProcessExit in Initialise.
            CloseApps();
        }

        #endregion
        
        #region Parameter operations

        public bool IsSupportedType(string extens)
        {
            // The comparison ignores case and the dot is optional. ".Docx" becomes "DOCX" and is
            // supported; "msg" becomes "MSG" and is accepted through the separate MSG test; an
            // empty string matches nothing and returns false. A null argument throws at ToUpper.
            string ext = extens.ToUpper();

            if (ext.StartsWith("."))
            {
                ext = ext.Substring(1);
            }

            return moDocSupportedTypesArray.Contains(ext)
                   || moXlsSupportedTypesArray.Contains(ext)
                   || moImgSupportedTypesArray.Contains(ext)
                   || moPowerPointSupportedTypesArray.Contains(ext)
                   || ext == "MSG";
        }

        /// <summary>
        /// Returns true if office is installed with all required version numbers
        /// </summary>
        /// <returns></returns>
        public static bool ValidOfficeVersion(GDocConvLog log)
        {
            // Overload for callers that only need the yes/no answer; the version string is thrown
            // away.
            string version = "";
            return ValidOfficeVersion(out version, log);
        }

        /// <summary>
        /// Returns true if office is installed, fills property version with detail on installed version
        /// </summary>
        /// <param name="version">Installed version</param>
        /// <returns>True if required versions are installed</returns>
        public static bool ValidOfficeVersion(out string version, GDocConvLog log)
        {
            int[] supportedMajorVersions = new[] { 12, 14, 15, 16 };

            // The && stops early, so Excel is not checked when Word fails. When both are checked,
            // version holds the value from the Excel check, because the second call overwrites the
            // same out variable.
            return new GSystemInformation(log).IsOfficeProductInstalled(OfficeProduct.Word, supportedMajorVersions, out version) &&
                new GSystemInformation(log).IsOfficeProductInstalled(OfficeProduct.Excel, supportedMajorVersions, out version);
        }
        
        #endregion

        #region Conversion functions

        /// <summary>
        /// Works on bytes. If sourceFilename already exists on disk, the bytes are ignored and that
        /// file is converted in place. Otherwise the bytes are written to a temp file carrying the
        /// same extension, so Convert still finds the right route. The PDF is read back into
        /// convertedData, and both temp files are deleted in the finally block, including after a
        /// failure.
        /// </summary>
        public void ToPdf(byte[] sourceData, string sourceFilename, out byte[] convertedData)
        {
            m_oLog.WriteLn("GMSOFile2Pdf.ToPdf",LogSeverity.Info);
            m_oLog.WriteLn(" - sourcefilename: " + sourceFilename,LogSeverity.Info);
            convertedData = null;
            FileInfo fsource = new FileInfo(sourceFilename);

            // FileInfo.Extension includes the leading dot, which IsSupportedType strips.
            if (!IsSupportedType(fsource.Extension))
            {
                throw new Exception(GResources.GetResourceText(29550002, fsource.Extension));
            }

            string convSource = "";
            
            string convDest = "";

            try
            {
                convDest = GIOSupport.CreateTmpFileName(".pdf");

                // convSource stays empty on this branch, so the cleanup below never deletes the
                // caller's own file.
                if  (File.Exists(sourceFilename)) // use sourceFilename, no need to create temp files
                {

                    ToPdf(sourceFilename, convDest);
                }
                else
                {
                    m_oLog.WriteLn(" - creating temp files...",LogSeverity.Info);
                    convSource = GIOSupport.CreateTmpFileName(fsource.Extension);
                    Telvovio.General.GIOSupport.BytesToFile(sourceData, convSource);

                    ToPdf(convSource, convDest);
                }

                // A converter that returns normally without writing the PDF still ends in an
                // exception here.
                if (File.Exists(convDest))
                {
                    m_oLog.WriteLn("[FileToBytes]",LogSeverity.Info);
                    convertedData = Telvovio.General.GIOSupport.FileToBytes(convDest);
                }
                else
                {
                    throw new Exception("File doesn't exist.");
                }
            }
            catch (Exception error)
            {
                m_oLog.WriteLn("Conversion failed: " + error, true);
                throw;
            }
            finally
            {
                // Remove all the temporary files, also after a failed conversion
                m_oLog.WriteLn("[deleting temp files]",LogSeverity.Info);

                if (! String.IsNullOrEmpty(convSource) && File.Exists(convSource))
                {
                    try
                    {
                        File.Delete(convSource);
                    }
                    catch
                    {
                        ;
                    }
                }

                // The temp PDF is always deleted once its bytes are read, because callers of this
                // overload receive only convertedData.
                if (File.Exists(convDest))
                {
                    try
                    {
                        File.Delete(convDest);
                    }
                    catch
                    {
                        ;
                    }
                }
            }
        }

        /// <param name="sourceFile"></param>
        /// <param name="convertedFile"></param>
        public void ToPdf(string sourceFile, string convertedFile)
        {
            m_oLog.WriteLn("GMSOFile2Pdf.ToPdf(string sourcefile, string destinfile, GDebug debug)", LogSeverity.Info);
            m_oLog.WriteLn(" - sourcefile : " + sourceFile, LogSeverity.Info);
            m_oLog.WriteLn(" - destinfile : " + convertedFile, LogSeverity.Info);

            // With a positive Timeout, the whole of Convert runs under CallWithTimeout. For
            // example, a Timeout of 60 becomes 60000 ms, and a TimeoutException is turned into a
            // GException with resource codes. With a Timeout of 0, Convert runs on the calling
            // thread with no overall limit.
            if (!IsSupportedType(Path.GetExtension(sourceFile)))
            {
                throw new Exception(GResources.GetResourceText(29550002, Path.GetExtension(sourceFile)));
            }

            if (Timeout > 0)
            {
                try
                {
                    m_oLog.WriteLn("Converting with timeout [{0}] ", Timeout);
                    GProcessCommon.CallWithTimeout(
                        () => Convert(sourceFile, convertedFile),
                        Timeout * 1000, m_oLog);
                }
                catch (TimeoutException e)
                {
                    throw new GException(29500003, 29550009, e);
                }
            }
            else
            {
                Convert(sourceFile, convertedFile);
            }
        }

        /// <param name="inputFile"></param>
        /// <param name="outFile"></param>
        void Convert(string inputFile, string outFile)
        {
            // Get the extension
            string convExtens = Path.GetExtension(inputFile);

            // Check if exist the extension
            if (convExtens.Length > 1)
            {
                // Remove the first character '.'
                if (convExtens.StartsWith("."))
                {
                    // Path.GetExtension returns an empty string for a name without an extension.
                    // The Length > 1 test demands at least one character after the dot, so such
                    // files reach the GException branch at the end.
                    convExtens = convExtens.Substring(1);
                }

                // upcase
                convExtens = convExtens.ToUpper();

                // That converted will be converted to PDF
                if (convExtens == "MSG")
                {
                    // MSG is tested before the lists because no list contains it.
                    ConvertMsgToPdf(inputFile, outFile, m_oLog);
                }
                else if (moDocSupportedTypesArray.Contains(convExtens))
                {
                    TextToPdf(inputFile, outFile, m_oLog);
                }
                else if (moXlsSupportedTypesArray.Contains(convExtens))
                {
                    // Created once and kept on the instance, so later spreadsheet conversions
                    // reuse it until Done(true) disposes it.
                    if (m_ExcelConverter == null)
                    {
                        m_ExcelConverter = new GExcelConverter(m_oLog);
                    }

                    m_ExcelConverter.ExcelToPdf(inputFile, outFile, Timeout);
                }
                else if (moImgSupportedTypesArray.Contains(convExtens))
                {
                    ImageToPdf(inputFile, outFile, m_oLog);
                }
                else if (moPowerPointSupportedTypesArray.Contains(convExtens))
                {
                    GPowerpointConverter converter = new GPowerpointConverter(m_oLog);
                    converter.ConvertToPdf(inputFile, outFile);
                }
                else
                {
                    // Only reachable if IsSupportedType and these lists disagree, because the
                    // ToPdf overloads reject unsupported extensions before calling Convert.
                    m_oLog.WriteLn(GResources.GetResourceText(29550002, convExtens), true);
                    throw new Exception(GResources.GetResourceText(29550002, convExtens));
                }

                m_oLog.WriteLn("ToPdf.End",LogSeverity.Info);
            }
            else
            {
                m_oLog.WriteLn("Failed to get extension.", true);
                throw new GException(29500004, 29550010);
            }
        }

        /// <summary>
        /// mssubj: http://office.microsoft.com/client/helppreview.aspx?AssetId=VB705921511033&lNS=VBOUTLOOK12.TLA&CTT=1&Origin=EC010246081033
        /// </summary>
        /// <param name="sourceDoc"></param>
        /// <param name="convertedFile"></param>
        /// <param name="debug"></param>
        public void ConvertMsgToPdf(string sourceDoc, string convertedFile, GDocConvLog debug)
        {
            // Outlook opens the MSG through the MAPI namespace with OpenSharedItem, saves it as a
            // Word .doc in a temp file, and TextToPdf converts that file. If OpenSharedItem
            // returns null, nothing is written and no exception is raised, so the missing PDF is
            // only detected by the caller. Done(Outlook, process) runs in the finally block on
            // every path.
            dynamic message = null;
            Process process = null;
            try
            {
                //init application
                m_OutlookApp = InitOutlook(debug, out process);
                Microsoft.Office.Interop.Outlook.NameSpace outlookNamespace = m_OutlookApp.GetNamespace("MAPI");
                debug.WriteLn("Opening message", LogSeverity.Info);
                //Get Message
                message = outlookNamespace.OpenSharedItem(sourceDoc);
                if (message != null)
                {
                    string convertedTempFileWithDoc = GTempFiles.CreateTempFile(GTempFiles.GetTempDirectory(), ".doc");
                    //save to doc
                    debug.WriteLn("Saving to doc", LogSeverity.Info);
                    // OlSaveAsType.olDoc writes Word format, which lets the message take the same
                    // Word route as an ordinary document.
                    message.SaveAs(convertedTempFileWithDoc, OlSaveAsType.olDoc);

                    try
                    {
                        // doc to text to pdf
                        TextToPdf(convertedTempFileWithDoc, convertedFile, debug);
                    }
                    finally
                    {
                        // The intermediate .doc is deleted whether or not the Word conversion
                        // succeeded.
                        GDCCommon.TryDeleteFile(convertedTempFileWithDoc, null);
                    }
                }
            }
            finally
            {
                
                //close opened item
                if (message != null)
                {
                    try
                    {
                        // The message is closed with olDiscard so Outlook does not keep changes or
                        // stay blocked on the open item. A failure to close is only logged, so
                        // cleanup still goes on.
                        message.Close(OlInspectorClose.olDiscard);
                    }
                    catch (Exception e)
                    {
                        debug.WriteLn("Failed to close message", LogSeverity.Info);
                        debug.WriteLn(e);
                    }
                }

                Done(m_OutlookApp, process);
            }
        }

        /// <summary>
        /// Converts source Office document (text, microsoft word or excel files) to PDF file
        /// </summary>
        /// <param name="sourceFile"></param>
        /// <param name="convertedFile"></param>
        /// <param name="errorText"></param>
        /// <returns></returns>
        public bool ToPdf(string sourceFile, ref string convertedFile, out string errorText)
        {
            // Returns true or throws; it never returns false. errorText is filled in before each
            // rethrow, so a caller that catches the exception can still read it. convertedFile is
            // passed by ref but is never changed.
            errorText = "";
            m_oLog.WriteLn("GMSOFile2Pdf.ToPdf", LogSeverity.Info);
            m_oLog.WriteLn(" - sourcefilename: " + sourceFile, LogSeverity.Info);

            if (!IsSupportedType(Path.GetExtension(sourceFile)))
            {
                errorText = "Unsupported file type";
                throw new Exception(GResources.GetResourceText(29550002, Path.GetExtension(sourceFile)));
            }

            try
            {
                ToPdf(sourceFile, convertedFile);

                if (!File.Exists(convertedFile))
                {
                    errorText = "File doesn't exist.";
                    throw new Exception("File doesn't exist.");
                }

                return true;
            }
            catch (Exception error)
            {
                errorText = "Conversion failed: " + error.Message + error.StackTrace;
                m_oLog.WriteLn("Conversion failed: " + error, true);
                throw;
            }
        }

        private void Done(Microsoft.Office.Interop.Outlook.Application OutlookApp, Process process)
        {
            // Order of cleanup: collect garbage and wait up to 2 seconds for finalizers, quit
            // Outlook within 2 seconds (killing its process if that fails and the process is
            // known), revoke the message filter, then collect again.
            m_oLog.WriteLn("Cleaning - collecting remaining resources",LogSeverity.Info);
            GC.Collect();

            try
            {
                m_oLog.WriteLn("Releasing resources",LogSeverity.Info);
                GProcessCommon.CallWithTimeout(() => GC.WaitForPendingFinalizers(),2000, m_oLog);
            }
            catch
            {
                m_oLog.WriteLn("Failed to wait for pending finalizers at specified timeout",LogSeverity.Info);
            }
            
            if (OutlookApp != null)
            {
                try
                {
                    try
                    {
                        m_oLog.WriteLn("OutlookApp app Quit",LogSeverity.Info);
                        // On timeout or failure the catch kills the process found by InitOutlook;
                        // if no process was identified, it only logs.
                        GProcessCommon.CallWithTimeout(() => QuitApp(OutlookApp), 2000, m_oLog);
                    }
                    catch
                    {
                        if (process != null)
                        {
                            m_oLog.WriteLn("Failed to quit Outlook app at specified timeout. Trying to kill word process [{0}]", process.Id);
                            GProcessCommon.TryKillProcess(process.Id);
                        }
                        else
                        {
                            m_oLog.WriteLn("Failed to quit Outlook app at specified timeout. Process not set",LogSeverity.Info);
                        }
                    }
                }
                catch (Exception e)
                {
                    m_oLog.WriteLn(e);
                }

                m_oLog.WriteLn("Outlook app null",LogSeverity.Info);
                OutlookApp = null;
            }

            m_oLog.WriteLn("MessageFilter.Revoke",LogSeverity.Info);
            MessageFilter.Revoke();
            m_oLog.WriteLn("MessageFilter revoked", LogSeverity.Info);

            GC.Collect();
            GC.WaitForPendingFinalizers();
            m_oLog.WriteLn("Cleaned",LogSeverity.Info);
        }

        #endregion

        #region Object administration

        #region MetaPdf/Office interop calls

        /// <summary>
        /// Cleanes everything we ever did in this object
        /// - remove handlers of events which MS Office can wait for (message retry & application busy handlers)
        /// - closes everything else opened during conversion process (files, applications)
        /// </summary>
        /// <param name="killProcesses"></param>
        public void Done(bool killProcesses)
        {
            // Only a true argument disposes the Excel converter. The message filter is revoked
            // either way, and its errors are ignored because Dispose calls this method.
            if (killProcesses && m_ExcelConverter != null)
            {
                m_ExcelConverter.Dispose();
            }

            try
            {
                m_oLog.WriteLn("MessageFilter.Revoke", LogSeverity.Info);
                MessageFilter.Revoke();
                m_oLog.WriteLn("MessageFilter revoked", LogSeverity.Info);
            }
            catch
            { }

            m_oLog.WriteLn("Collecting remaining resources", LogSeverity.Info);
            GC.Collect();
            try
            {
                m_oLog.WriteLn("Releasing resources", LogSeverity.Info);
                // The finalizer wait is limited to 2 seconds, so a finalizer blocked on an
                // unresponsive Office call cannot hang cleanup.
                GProcessCommon.CallWithTimeout(() => GC.WaitForPendingFinalizers(), 2000, m_oLog);

                m_oLog.WriteLn("Cleaned", LogSeverity.Info);
            }
            catch
            {
                m_oLog.WriteLn("Failed to wait for pending finalizers at specified timeout", LogSeverity.Info);
            }
        }

        /// <summary>
        /// Cleans up word and excel objects... 
        /// </summary>
        /// <param name="killProcess">If true, application process will be killed</param>
        private void Done(Application WordApp, Process wordProcess, 
            Microsoft.Office.Interop.Excel.Application ExcelApp, Process excelProcess,
            bool killProcess)
        {
            // Same pattern for Word and Excel: collect and wait for finalizers, quit the app,
            // release its COM wrapper with FinalReleaseComObject, then kill the process if
            // killProcess is set and it is still running. TextToPdf calls this with the Excel
            // arguments null and killProcess true.
            m_oLog.WriteLn("Cleaning - collecting remaining resources",LogSeverity.Info);
            GC.Collect();
            
            try
            {
                m_oLog.WriteLn("Releasing resources", LogSeverity.Info);
                GProcessCommon.CallWithTimeout(() => GC.WaitForPendingFinalizers(), 2000, m_oLog);
            }
            catch
            {
                m_oLog.WriteLn("Failed to wait for pending finalizers at specified timeout",LogSeverity.Info);
            }
            
            if (WordApp != null)
            {
                try
                {
                    try
                    {
                        m_oLog.WriteLn("Word app Quit",LogSeverity.Info);
                        // Quit runs through QuitApp, which closes a protected-view window first,
                        // and is limited to 2 seconds; on failure the known Word process is killed
                        // at once.
                        GProcessCommon.CallWithTimeout(() => QuitApp(WordApp), 2000, m_oLog);
                    }
                    catch (Exception e)
                    {
                        m_oLog.WriteLn("Failed to quit word app at specified timeout: {0}", GDocConvLog.CreateExceptionLogMessage(e));
                        if (wordProcess != null)
                        {
                            m_oLog.WriteLn("Trying to kill word process [{0}]", wordProcess.Id);
                            GProcessCommon.TryKillProcess(wordProcess.Id);
                        }
                    }

                    Marshal.FinalReleaseComObject(WordApp);
                }
                catch (Exception e)
                {
                    m_oLog.WriteLn(e);
                }

                m_oLog.WriteLn("Word app null",LogSeverity.Info);
                WordApp = null;

                // Even after a successful Quit, the process is killed when requested and it has
                // not exited yet.
                if (killProcess && wordProcess != null && !wordProcess.HasExited)
                {
                    m_oLog.WriteLn("Trying to kill word process [{0}]", wordProcess.Id);
                    GProcessCommon.TryKillProcess(wordProcess.Id);
                }
            }

            if (ExcelApp != null)
            {
                try
                {
                    m_oLog.WriteLn("Excel app Quit",LogSeverity.Info);
                    ExcelApp.Quit();
                }
                catch (Exception e)
                {
                    m_oLog.WriteLn(e);
                }

                m_oLog.WriteLn("Excel app null",LogSeverity.Info);
                Marshal.FinalReleaseComObject(ExcelApp);
                ExcelApp = null;
                
                if (killProcess && excelProcess != null && !excelProcess.HasExited)
                {
                    m_oLog.WriteLn("Trying to kill Excel process [{0}]", excelProcess.Id);
                    GProcessCommon.TryKillProcess(excelProcess.Id);
                }
            }

            // Revoked even when only Excel was cleaned up, pairing with the Register call in
            // InitWord.
            m_oLog.WriteLn("MessageFilter.Revoke",LogSeverity.Info);
            MessageFilter.Revoke();
            m_oLog.WriteLn("MessageFilter revoked", LogSeverity.Info);

            GC.Collect();
            GC.WaitForPendingFinalizers();
            m_oLog.WriteLn("Cleaned",LogSeverity.Info);
        }
        
        /// <summary>
        /// Try lock all fields locked in headers (cover sheets attached from ms office are mot merged correctly)
        /// </summary>
        /// <param name="hfs"></param>
        private void TryLockFields(HeadersFooters hfs)
        {
            // Only headers or footers that exist and contain shapes are searched, and each one is
            // handled separately. A failure on one is logged and the loop moves on to the next; a
            // failure while enumerating the collection is logged once.
            if (hfs != null)
            {
                try
                {
                    foreach (HeaderFooter hf in hfs)
                    {
                        try
                        {
                            if (hf.Exists && hf.Shapes.Count > 0)
                            {
                                LockFields(hf.Range);
                            }
                        }
                        catch (Exception e)
                        {
                            m_oLog.WriteLn("Failed to lock fields.", LogSeverity.Info);
                            m_oLog.WriteLn(e);
                        }
                    }
                }
                catch (Exception e)
                {
                    m_oLog.WriteLn("Failed to read fields.", LogSeverity.Info);
                    m_oLog.WriteLn(e);
                }
            }
        }

        /// <summary>
        /// Locks fields in range (and nested ranges - yes we are revived and we have some macros)
        /// </summary>
        /// <param name="range"></param>
        private void LockFields(Range range)
        {
            try
            {
                // Only FILLIN fields are locked. A locked field is not updated, so such a field
                // cannot ask for input while the document is exported.
                foreach (Field field in range.Fields)
                {
                    if (field.Type == WdFieldType.wdFieldFillIn)
                    {
                        field.Locked = true;
                    }
                }
            }
            catch (Exception e)
            {
                m_oLog.WriteLn("Failed to read fields.", LogSeverity.Info);
                m_oLog.WriteLn(e);
            }
        }
        
        #endregion
        
        #endregion

        #region private event handlers and wrappers
                      
        /// <summary>
        /// Signature of the condition that WaitForAction polls; IsDocumentOpened matches it.
        /// </summary>
        public delegate bool BoolAction();

        /// <summary>
        /// Calls the action repeatedly without sleeping until it returns true or maxWait has
        /// elapsed; it always calls it at least once and returns without saying whether it
        /// succeeded.
        /// </summary>
        private static void WaitForAction(BoolAction action, TimeSpan maxWait)
        {
            // With maxWait at zero or negative, the loop never runs and the action is called just
            // once. That happens when TextToPdf's remaining time has already run out.
            DateTime start = DateTime.Now;
            bool result = action();
            TimeSpan elapsed = DateTime.Now.Subtract(start);
            while (!result && elapsed < maxWait)
            {
                result = action();
                elapsed = DateTime.Now.Subtract(start);
            }
        }
        
        private void WordWindowsTimerDelegate(object objectState)
        {
            try
            {
                // Called by the Timer that OpenWordDocument starts: first after 1 second, then
                // every 500 ms on a thread-pool thread.
                ResolveWordWindows(m_TimerLog);
            }
            catch (GException e)
            {
                // Thrown on the timer thread it would end the host process; OpenWordDocument
                // throws it on the converting thread instead.
                m_TimerError = e;
            }
        }

        private static void ResolveWordWindows(GDocConvLog log)
        {
            try
            {
                // Every top-level window owned by WINWORD.EXE is checked, including Word processes
                // this class did not start. An OK button is pressed with a mouse down and up
                // message pair before the window text is checked, so a corrupt-file dialog is also
                // dismissed before the GException is raised.
                foreach (Win32.WindowInfo windowInfo in Win32.GetAllWindows(true))
                {
                    if (windowInfo.ProcessName.ToUpper() == "WINWORD.EXE")
                    {
                        log.WriteLn(string.Format("Word window found {0}", windowInfo), LogSeverity.Info);
                        string content = string.Join(Environment.NewLine, windowInfo.Content);

                        IntPtr childHwnd = Win32.FindWindowEx(windowInfo.Handle, IntPtr.Zero, "Button", "OK");
                        if (childHwnd != IntPtr.Zero)
                        {
                            log.WriteLn("Pushing button", LogSeverity.Info);
                            Win32.SendMessage(childHwnd, 0x0201, 0, IntPtr.Zero); //WM_LBUTTONDOWN = 0x0201;
                            Win32.SendMessage(childHwnd, 0x0202, 0, IntPtr.Zero); //WM_LBUTTONUP = 0x0202;
                        }
                        
                        // Text in a Word window saying the file is corrupt, in English or Czech,
                        // ends the conversion with a GException, thrown by OpenWordDocument once
                        // Open returns.
                        if (content.Contains("corrupt") || content.Contains("poškozen")) // conversion stucked because shift server has words in proc. and pdf in conv.
                        {
                            throw new GException(29500005, 29550011);
                        }
                    }
                }
            }
            catch (OutOfMemoryException e)
            {
                // Out of memory while walking windows is logged and answered with a full
                // collection instead of failing the timer tick. Other non-GException errors are
                // only logged, so one failed tick does not stop the following ones.
                log.WriteLn("Out of memory exception caught: ", LogSeverity.Info);
                log.WriteLn(e);
                GC.Collect();
                GC.WaitForPendingFinalizers();
                GC.Collect();
            }
            catch (GException)
            {
                // Passed on to WordWindowsTimerDelegate, which stores it for OpenWordDocument.
                throw;
            }
            catch (Exception e)
            {
                log.WriteLn("Exception caught: ", LogSeverity.Info);
                log.WriteLn(e);
            }
        }
        #endregion
        
        #region Open file
        /// <summary>
        /// Opens word file - new thread must be used for this...
        /// </summary>
        /// <param name="word"></param>
        /// <param name="sourceDoc"></param>
        /// <param name="debug"></param>
        private void OpenWordDocument(Application word, string sourceDoc, GDocConvLog debug)
        {
            // The timer runs only for the length of Documents.Open, so dialogs raised while
            // opening get handled without the interop call returning. The Open arguments are: no
            // conversion prompt, read-only, not visible, open-and-repair on, and no encoding
            // dialog.
            Timer timer = null;

            try
            {
                m_TimerLog = debug;
                m_TimerError = null;
                timer = new Timer(WordWindowsTimerDelegate, null, 1000, 500);

                object sDoc = sourceDoc;

                try
                {
                    m_OpenedWordDoc = word.Documents.Open(ref sDoc, ref FALSE, ref TRUE,
                                                          ref Unknown, ref Unknown, ref Unknown, ref Unknown,
                                                          ref Unknown, ref Unknown, ref Unknown, ref Unknown,
                                                          ref FALSE,
                                                          ref TRUE, ref Unknown, ref TRUE, ref Unknown);
                }
                catch (Exception e)
                {
                    // On the first failure, a protected-view window that may be holding the file
                    // is closed and Open is tried once more. The first exception is logged only if
                    // the retry succeeds; if the retry fails, its exception propagates instead.
                    if (word != null)
                    {
                        word.ActiveProtectedViewWindow?.Close();
                    }
                    
                    m_OpenedWordDoc = word.Documents.Open(ref sDoc, ref FALSE, ref TRUE,
                                                          ref Unknown, ref Unknown, ref Unknown, ref Unknown,
                                                          ref Unknown, ref Unknown, ref Unknown, ref Unknown,
                                                          ref FALSE,
                                                          ref TRUE, ref Unknown, ref TRUE, ref Unknown);
                    debug.WriteLn(e);
                }
            }
            finally
            {
                // The timer is stopped before the captured error is checked, so no further tick
                // can overwrite it. A captured error thrown here replaces any exception from Open
                // and is thrown even after a successful open.
                timer.Change(System.Threading.Timeout.Infinite, System.Threading.Timeout.Infinite);
                timer?.Dispose();
                if (m_TimerError != null)
                {
                    throw m_TimerError;
                }
            }
        }

        /// <summary>
        /// Returns true if document was opened
        /// </summary>
        /// <returns></returns>
        private bool IsDocumentOpened()
        {
            // Polled by WaitForAction. Because OpenWordDocument sets the field before it returns,
            // the first call usually already gives true.
            return m_OpenedWordDoc != null;
        }

        private int GetRemainingTimeout(int timeoutSec, DateTime operationStart)
        {
            // Whole seconds left of the budget. The cast truncates, so with 30 seconds and 12.7
            // seconds elapsed the result is 30 - 12 = 18. It turns negative once the budget is
            // spent.
            return timeoutSec - (int) DateTime.Now.Subtract(operationStart).TotalSeconds;
        }
        
        #endregion
        
        /// <summary>
        /// Convert a word txt file to pdf
        /// </summary>
        /// <param name="sourceDoc"></param>
        /// <param name="convertedFile"></param>
        /// <param name="debug"></param>
        private void TextToPdf(string sourceDoc, string convertedFile, GDocConvLog debug)
        {
            //requested timeout is for opening, saving and exporting
            DateTime operationStart = DateTime.Now;
            // The time budget (Timeout, or 30 seconds when Timeout is 0) only limits the wait for
            // the opened document. Open, export and close each use their own retry or timeout. On
            // success the Word instance stays cached for the next conversion. On failure Word is
            // quit or killed and m_WordApp is cleared.
            debug.WriteLn("Converting Word document to PDF", LogSeverity.Info);
            Application l_Word = null;
            Process l_WordProcess = null;

            Document l_oDoc = null;
            try
            {
                object l_ConvertedFile = convertedFile;

                debug.WriteLn("Initializing word application", LogSeverity.Info);
                l_Word = InitWord(debug, out l_WordProcess);

                debug.WriteLn("Opening document", LogSeverity.Info);
                
                //- call word interop with some retry rules (5 sec waiting, no error containg (!), macros disabled)
                GDCCommon.DoActionWithRetry(() => OpenWordDocument(l_Word, sourceDoc, debug),
                    TimeSpan.FromSeconds(1), debug, 5, WordExcContainForRetry);

                // The remaining budget is computed after the retried open, so time spent on
                // retries shortens this wait.
                WaitForAction(IsDocumentOpened, 
                    TimeSpan.FromSeconds(GetRemainingTimeout(Timeout == 0 ? 30 : Timeout, operationStart)));

                l_oDoc = m_OpenedWordDoc;
                if (l_oDoc == null)
                {
                    throw new Exception("Failed to open Word document");
                }

                debug.WriteLn("Locking fields on headers/footers", LogSeverity.Info);
                // FILLIN fields are locked in each section's body and in its headers and footers
                // before export, which runs the document's fields.
                foreach (Section iSection in l_oDoc.Sections)
                {
                    LockFields(iSection.Range);
                    TryLockFields(iSection.Headers);
                    TryLockFields(iSection.Footers);
                }

                try
                {
                    bool l_ExportToPdfA = false;
                    debug.WriteLn("Exporting", LogSeverity.Info);
                    // Export arguments: not opened afterwards, optimised for print, whole document
                    // with markup, no document properties, IRM kept, no bookmarks, structure tags
                    // and bitmapped missing fonts on, and PDF/A off (l_ExportToPdfA is false).
                    // Each attempt is retried through DoActionWithRetry with a 1-second wait and a
                    // count of 5.
                    GDCCommon.DoActionWithRetry(
                       () => l_oDoc.ExportAsFixedFormat(convertedFile, WdExportFormat.wdExportFormatPDF,
                                                  false, WdExportOptimizeFor.wdExportOptimizeForPrint,
                                                  WdExportRange.wdExportAllDocument, 1, 1, WdExportItem.wdExportDocumentWithMarkup, false, true,
                                                  WdExportCreateBookmarks.wdExportCreateNoBookmarks,
                                                  true, true, l_ExportToPdfA, ref Unknown),
                       TimeSpan.FromSeconds(1), debug, 5, WordExcContainForRetry);
                }
                catch (Exception exportError)
                {
                    // A failed export is ignored if a PDF that CheckPdfCreated accepts already
                    // exists; otherwise SaveAs with the PDF format is the fallback, and any
                    // exception it throws propagates.
                    if (!File.Exists(convertedFile) || !GSupportCommon.CheckPdfCreated(convertedFile, 5, DateTime.Now, debug))
                    {
                        object l_FormatDoc = WdSaveFormat.wdFormatPDF;
                        debug.WriteLn("Export to PDF failed: " + exportError.Message, LogSeverity.Info);
                        debug.WriteLn("Document.SaveAs", LogSeverity.Info);
                        l_oDoc.SaveAs(ref l_ConvertedFile, ref l_FormatDoc, ref Unknown, ref Unknown, ref Unknown,
                                      ref Unknown, ref Unknown, ref Unknown, ref Unknown, ref Unknown,
                                      ref Unknown, ref Unknown, ref Unknown, ref Unknown, ref Unknown, ref Unknown);
                    }
                }

                debug.WriteLn("Document.Close", LogSeverity.Info);
                try
                {
                    // Close is limited to 5 seconds. If it times out but a valid PDF exists, the
                    // conversion counts as successful and the document is only released in the
                    // finally block.
                    GProcessCommon.CallWithTimeout(() => CloseDoc(l_oDoc), 5000, m_oLog);
                }
                catch
                {
                    debug.WriteLn("Failed to close word document within timeout", LogSeverity.Info);
                    if (!File.Exists(convertedFile) || !GSupportCommon.CheckPdfCreated(convertedFile, 5, DateTime.Now, debug))
                    {
                        throw;
                    }
                }
            }
            catch (Exception e)
            {
                debug.WriteLn(e.Message, true);
                // The failure path closes any protected-view window and releases the document
                // before Done. Done quits Word or kills its process, so setting m_WordApp to null
                // makes the next InitWord create a new instance rather than reuse a dead one.
                if (l_Word!=null && l_Word.ActiveProtectedViewWindow !=null)
                {
                    l_Word.ActiveProtectedViewWindow.Close();
                }
                if (l_oDoc != null)
                {
                    Marshal.FinalReleaseComObject(l_oDoc);
                    l_oDoc = null;
                }

                Done(l_Word, l_WordProcess, null, null, true);
                m_WordApp = null;
                throw;
            }
            finally
            {
                // The document's COM wrapper is released on every path; the Word application is
                // released only on the failure path.
                if (l_oDoc != null)
                {
                    Marshal.FinalReleaseComObject(l_oDoc);
                    l_oDoc = null;
                }

                m_OpenedWordDoc = null;
            }
        }

        /// <summary>
        /// Closes document
        /// </summary>
        /// <param name="doc"></param>
        private void CloseDoc(_Document doc)
        {
            // Closes the document without saving, with SaveChanges false.
            doc.Close(ref FALSE, ref Unknown, ref Unknown);
        }

        /// <summary>
        /// Quits word application
        /// </summary>
        /// <param name="app"></param>
        private void QuitApp(Microsoft.Office.Interop.Word._Application app)
        {
            // A protected-view window is closed first, then Word quits without saving changes and
            // keeps the documents in their original format.
            if (app != null)
            {
                if (app.ActiveProtectedViewWindow != null)
                {
                    app.ActiveProtectedViewWindow.Close();
                }

                app.Quit(ref SaveChanges, ref OriginalFormat, ref RouteDocument);
            }
        }

        /// <summary>
        /// Quits Outlook application
        /// </summary>
        /// <param name="app"></param>
        private void QuitApp(Microsoft.Office.Interop.Outlook.Application app)
        {
            // Called through CallWithTimeout in Done(Outlook, process), which handles the case
            // where Quit hangs.
            app.Quit();
        }


        /// <summary>
        /// Converts image file to pdf using word
        /// </summary>
        /// <param name="sourcePic"></param>
        /// <param name="convertedFile"></param>
        /// <param name="debug"></param>
        private void ImageToPdf(string sourcePic, string convertedFile, GDocConvLog debug)
        {
            // Builds a blank document in the shared Word instance with all margins set to zero,
            // inserts the image into it, exports it as PDF/A, and closes it without saving. Word
            // itself is not quit here, so the instance stays cached.
            debug.WriteLn("GMSOFile2Pdf.ImageToPdf", LogSeverity.Info);
            Application WordApp = null;
            Process wordProcess = null;
            Document doc = null;
            try
            {
                object l_Unknown = Type.Missing;
                object l_ConvertedFile = convertedFile;
                object l_True = true;
                object l_False = false;

                debug.WriteLn("WordApp.Documents.Add", LogSeverity.Info);
                WordApp = InitWord(debug, out wordProcess);
                doc = WordApp.Documents.Add(ref l_Unknown, ref l_Unknown, ref l_Unknown, ref l_Unknown);
                doc.PageSetup.BottomMargin = 0;
                doc.PageSetup.TopMargin = 0;
                doc.PageSetup.LeftMargin = 0;
                doc.PageSetup.RightMargin = 0;
                debug.WriteLn("doc.Shapes.AddPicture", LogSeverity.Info);

                // Only TIFF files are split into pages; every other image type is added as one
                // floating shape.
                string sourceType = Path.GetExtension(sourcePic).TrimStart('.').ToLower();
                if (sourceType == "tiff" || sourceType == "tif")
                {
                    using Image tiffObject = Image.FromFile(sourcePic);
                    // Pages are visited from last to first. For example, a 3-page TIFF gives i =
                    // 2, 1, 0. A single-page TIFF runs once with i = 0.
                    for (int i = tiffObject.GetFrameCount(FrameDimension.Page) - 1; i >= 0; i--)
                    {
                        tiffObject.SelectActiveFrame(FrameDimension.Page, i);
                        using Bitmap bitsTmp = new Bitmap(tiffObject);

                        // Each selected frame is copied into a Bitmap and written to a temporary
                        // BMP, because AddPicture takes a file path.
                        string fileToInsert = GTempFiles.CreateTempFile(GTempFiles.GetTempDirectory(), ".bmp");
                        bitsTmp.Save(fileToInsert);
                        // SaveWithDocument is true and LinkToFile is omitted, so the picture is
                        // embedded in the document and the temp file can be deleted straight away.
                        doc.InlineShapes.AddPicture(fileToInsert, ref l_Unknown, ref l_True, ref l_Unknown);
                        try
                        {
                            File.Delete(fileToInsert);
                        }
                        catch
                        {
                            ;
                        }
                    }
                }
                else
                {
                    doc.Shapes.AddPicture(sourcePic, ref l_Unknown, ref l_True, ref l_Unknown, ref l_Unknown, ref l_Unknown, ref l_Unknown, ref l_Unknown);
                }

                try
                {
                    // Unlike TextToPdf, this export asks for PDF/A (the UseISO19005_1 argument is
                    // true). If it fails, SaveAs with the PDF format is the fallback.
                    WordApp.ActiveDocument.ExportAsFixedFormat(convertedFile, WdExportFormat.wdExportFormatPDF,
                                                               false, WdExportOptimizeFor.wdExportOptimizeForPrint,
                                                               WdExportRange.wdExportAllDocument, 1, 1, WdExportItem.wdExportDocumentWithMarkup,
                                                               false, true,
                                                               WdExportCreateBookmarks.wdExportCreateNoBookmarks,
                                                               true, true, true, ref l_Unknown);
                }
                catch
                {
                    //save doc var
                    object l_FormatDoc = WdSaveFormat.wdFormatPDF;

                    //SaveAs
                    debug.WriteLn("WordApp.ActiveDocument.SaveAs", LogSeverity.Info);
                    WordApp.ActiveDocument.SaveAs(ref l_ConvertedFile, ref l_FormatDoc, ref l_Unknown, ref l_Unknown, ref l_Unknown,
                                                  ref l_Unknown, ref l_Unknown, ref l_Unknown, ref l_Unknown, ref l_Unknown,
                                                  ref l_Unknown, ref l_Unknown, ref l_Unknown, ref l_Unknown, ref l_Unknown, ref l_Unknown);
                    debug.WriteLn("             [WordApp.ActiveDocument.Close]", LogSeverity.Info);
                }
                // Closes the document without saving, after either the export or the SaveAs
                // fallback.
                WordApp.ActiveDocument.Close(ref l_False, ref l_Unknown, ref l_Unknown);
            }
            catch (Exception error)
            {
                debug.WriteLn(error.Message + error.InnerException + error.StackTrace, true);
                // The added document is closed unsaved, so it does not stay open in the reused
                // Word instance.
                if (doc != null)
                {
                    CloseDoc(doc);
                }
                throw;
            }
        }
    }
}
