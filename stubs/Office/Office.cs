// Stand-in for Microsoft Office (Word, Excel, Outlook, PowerPoint) and its interop assemblies, which
// this machine lacks and no package registry serves. It holds only the types and members that the
// plug-in calls. Each ApplicationClass starts a stand-in application process named like the real
// program (stubs/WinApi); an export or a SaveAs to PDF writes a small valid PDF with one page per item,
// each naming the item. Nothing is rendered.
namespace Microsoft.Office.Core
{
    using System;
    using System.Collections.Generic;
    using System.Diagnostics;
    using System.IO;
    using System.Linq;
    using System.Text;
    using System.Threading;

    public enum MsoTriState
    {
        msoTrue = -1,
        msoFalse = 0
    }

    /// <summary>
    /// The application process of one ApplicationClass, started from the folder of this assembly
    /// with its standard input redirected. It ends when that input is closed, or when it is killed.
    /// </summary>
    internal class StandInProcess
    {
        private readonly Process m_Process;

        public StandInProcess(string name)
        {
            string path = Path.Combine(Path.GetDirectoryName(typeof(StandInProcess).Assembly.Location), name);
            m_Process = Process.Start(new ProcessStartInfo(path) { UseShellExecute = false, RedirectStandardInput = true });
            // As with COM activation, the caller gets the application once its process runs under
            // its name.
            for (int i = 0; i < 500 && !Process.GetProcessesByName(name).Any(p => p.Id == m_Process.Id); i++)
            {
                Thread.Sleep(10);
            }
        }

        public void Quit()
        {
            m_Process.StandardInput.Close();
            m_Process.WaitForExit(10000);
        }
    }

    /// <summary>
    /// Describes the items that the stand-in applications hold and writes them as a PDF.
    /// </summary>
    internal static class StandInPdf
    {
        /// <summary>
        /// An opened file: its name and size, then the first lines of its text when it holds no NUL
        /// byte.
        /// </summary>
        public static string[] DescribeFile(string path)
        {
            byte[] data = File.ReadAllBytes(path);
            List<string> lines = new List<string> { $"{Path.GetFileName(path)}, {data.Length} bytes" };
            if (Array.IndexOf(data, (byte) 0) < 0)
            {
                lines.AddRange(Encoding.UTF8.GetString(data).Split('\n').Take(40).Select(line => line.TrimEnd('\r')));
            }
            return lines.ToArray();
        }

        /// <summary>
        /// A picture: its file name and pixel size.
        /// </summary>
        public static string[] DescribePicture(string path)
        {
            using (System.Drawing.Image picture = System.Drawing.Image.FromFile(path))
            {
                return new[] { $"{Path.GetFileName(path)}, {picture.Width} x {picture.Height} pixels" };
            }
        }

        /// <summary>
        /// Writes a PDF 1.4 file with one page for each item, showing the item's lines in Helvetica.
        /// A document without items gets one empty page.
        /// </summary>
        public static void Write(string path, IList<string[]> items)
        {
            List<string> objects = new List<string> { "<< /Type /Catalog /Pages 2 0 R >>", null, "<< /Type /Font /Subtype /Type1 /BaseFont /Helvetica >>" };
            List<string> pages = new List<string>();
            foreach (string[] lines in items.Count > 0 ? items : new[] { new string[0] })
            {
                StringBuilder text = new StringBuilder("BT /F1 11 Tf 50 800 Td 14 TL");
                foreach (string line in lines)
                {
                    text.Append(" (").Append(Escape(line)).Append(") '");
                }
                text.Append(" ET");
                objects.Add($"<< /Length {text.Length} >>\nstream\n{text}\nendstream");
                objects.Add($"<< /Type /Page /Parent 2 0 R /MediaBox [0 0 595 842] /Resources << /Font << /F1 3 0 R >> >> /Contents {objects.Count} 0 R >>");
                pages.Add($"{objects.Count} 0 R");
            }
            objects[1] = $"<< /Type /Pages /Kids [{string.Join(" ", pages)}] /Count {pages.Count} >>";
            StringBuilder pdf = new StringBuilder("%PDF-1.4\n");
            StringBuilder xref = new StringBuilder($"xref\n0 {objects.Count + 1}\n0000000000 65535 f \n");
            for (int i = 0; i < objects.Count; i++)
            {
                xref.Append($"{pdf.Length:D10} 00000 n \n");
                pdf.Append($"{i + 1} 0 obj\n{objects[i]}\nendobj\n");
            }
            pdf.Append($"{xref}trailer\n<< /Size {objects.Count + 1} /Root 1 0 R >>\nstartxref\n{pdf.Length}\n%%EOF\n");
            File.WriteAllText(path, pdf.ToString(), Encoding.ASCII);
        }

        /// <summary>
        /// A PDF string literal holds printable ASCII here; anything else becomes '?'.
        /// </summary>
        private static string Escape(string line)
        {
            return new string(line.Select(c => (c < ' ' || c > '~') ? '?' : c).ToArray()).Replace(@"\", @"\\").Replace("(", @"\(").Replace(")", @"\)");
        }
    }
}

namespace Microsoft.Office.Interop.Word
{
    using System.Collections.Generic;
    using Microsoft.Office.Core;

    public enum WdOriginalFormat { wdWordDocument = 0 }

    public enum WdAlertLevel { wdAlertsNone = 0 }

    public enum WdExportFormat { wdExportFormatPDF = 17 }

    public enum WdExportOptimizeFor { wdExportOptimizeForPrint = 0 }

    public enum WdExportRange { wdExportAllDocument = 0 }

    public enum WdExportItem { wdExportDocumentWithMarkup = 7 }

    public enum WdExportCreateBookmarks { wdExportCreateNoBookmarks = 0 }

    public enum WdSaveFormat { wdFormatPDF = 17 }

    public enum WdFieldType { wdFieldFillIn = 39 }

    public interface _Application
    {
        Documents Documents { get; }
        Document ActiveDocument { get; }
        ProtectedViewWindow ActiveProtectedViewWindow { get; }
        void Quit(ref object SaveChanges, ref object OriginalFormat, ref object RouteDocument);
    }

    public interface Application : _Application
    {
    }

    /// <summary>
    /// Word, as a stand-in WINWORD process. Late-bound callers reach the public members.
    /// </summary>
    public class ApplicationClass : Application
    {
        /// <summary>
        /// Starts a program file of that name next to this assembly, whereas the interop class
        /// starts Word through COM.
        /// </summary>
        private readonly StandInProcess m_Process = new StandInProcess("WINWORD");

        public Documents Documents { get; } = new Documents();
        public Document ActiveDocument => Documents.Active;
        /// <summary>
        /// Always null here; Word returns the active Protected View window when a document is open
        /// in one.
        /// </summary>
        public ProtectedViewWindow ActiveProtectedViewWindow => null;
        public string Caption { get; set; }
        public bool Visible { get; set; }
        public bool ScreenUpdating { get; set; }
        public WdAlertLevel DisplayAlerts { get; set; }
        public Options Options { get; } = new Options();
        public object WordBasic { get; } = new WordBasic();

        public void Quit()
        {
            m_Process.Quit();
        }

        /// <summary>
        /// All three arguments are ignored; in Word, SaveChanges decides whether open documents are
        /// saved before it quits.
        /// </summary>
        public void Quit(ref object SaveChanges, ref object OriginalFormat, ref object RouteDocument)
        {
            Quit();
        }
    }

    public class WordBasic
    {
        /// <summary>
        /// Does nothing here; in Word it stops the automatic macros of documents opened afterwards
        /// from running.
        /// </summary>
        public void DisableAutoMacros()
        {
        }
    }

    public class Options
    {
        public bool PrintDrawingObjects { get; set; }
    }

    public class ProtectedViewWindow
    {
        public void Close()
        {
        }
    }

    /// <summary>
    /// The open documents; the last opened or added one is the active one.
    /// </summary>
    public class Documents
    {
        private readonly List<Document> m_Documents = new List<Document>();

        internal Document Active => m_Documents.Count > 0 ? m_Documents[m_Documents.Count - 1] : null;

        public Document Open(ref object FileName, ref object ConfirmConversions, ref object ReadOnly, ref object AddToRecentFiles,
                             ref object PasswordDocument, ref object PasswordTemplate, ref object Revert, ref object WritePasswordDocument,
                             ref object WritePasswordTemplate, ref object Format, ref object Encoding, ref object Visible,
                             ref object OpenAndRepair, ref object DocumentDirection, ref object NoEncodingDialog, ref object XMLTransform)
        {
            // Every option, passwords and format included, is ignored and any readable file opens,
            // whereas Word parses the document and can fail on it.
            return Add(StandInPdf.DescribeFile((string) FileName));
        }

        public Document Add(ref object Template, ref object NewTemplate, ref object DocumentType, ref object Visible)
        {
            return Add();
        }

        private Document Add(params string[][] items)
        {
            DocumentClass document = new DocumentClass(this, new List<string[]>(items));
            m_Documents.Add(document);
            return document;
        }

        internal void Remove(Document document)
        {
            m_Documents.Remove(document);
        }
    }

    public interface _Document
    {
        List<Section> Sections { get; }
        PageSetup PageSetup { get; }
        InlineShapes InlineShapes { get; }
        Shapes Shapes { get; }

        void ExportAsFixedFormat(string OutputFileName, WdExportFormat ExportFormat, bool OpenAfterExport, WdExportOptimizeFor OptimizeFor,
                                 WdExportRange Range, int From, int To, WdExportItem Item, bool IncludeDocProps, bool KeepIRM,
                                 WdExportCreateBookmarks CreateBookmarks, bool DocStructureTags, bool BitmapMissingFonts, bool UseISO19005_1,
                                 ref object FixedFormatExtClassPtr);

        void SaveAs(ref object FileName, ref object FileFormat, ref object LockComments, ref object Password,
                    ref object AddToRecentFiles, ref object WritePassword, ref object ReadOnlyRecommended, ref object EmbedTrueTypeFonts,
                    ref object SaveNativePictureFormat, ref object SaveFormsData, ref object SaveAsAOCELetter, ref object Encoding,
                    ref object InsertLineBreaks, ref object AllowSubstitutions, ref object LineEnding, ref object AddBiDiMarks);

        void Close(ref object SaveChanges, ref object OriginalFormat, ref object RouteDocument);
    }

    public interface Document : _Document
    {
    }

    /// <summary>
    /// A document whose items are an opened file or added pictures, one page each.
    /// </summary>
    internal class DocumentClass : Document
    {
        private readonly Documents m_Documents;
        private readonly List<string[]> m_Items;

        public DocumentClass(Documents documents, List<string[]> items)
        {
            m_Documents = documents;
            m_Items = items;
            InlineShapes = new InlineShapes(items);
            Shapes = new Shapes(items);
        }

        public List<Section> Sections { get; } = new List<Section> { new Section() };
        public PageSetup PageSetup { get; } = new PageSetup();
        public InlineShapes InlineShapes { get; }
        public Shapes Shapes { get; }

        public void ExportAsFixedFormat(string OutputFileName, WdExportFormat ExportFormat, bool OpenAfterExport, WdExportOptimizeFor OptimizeFor,
                                        WdExportRange Range, int From, int To, WdExportItem Item, bool IncludeDocProps, bool KeepIRM,
                                        WdExportCreateBookmarks CreateBookmarks, bool DocStructureTags, bool BitmapMissingFonts, bool UseISO19005_1,
                                        ref object FixedFormatExtClassPtr)
        {
            // Format, range, From, To and Item are ignored: the whole document is always written
            // as PDF.
            StandInPdf.Write(OutputFileName, m_Items);
        }

        /// <summary>
        /// The stand-in saves PDF only, whatever the format.
        /// </summary>
        public void SaveAs(ref object FileName, ref object FileFormat, ref object LockComments, ref object Password,
                           ref object AddToRecentFiles, ref object WritePassword, ref object ReadOnlyRecommended, ref object EmbedTrueTypeFonts,
                           ref object SaveNativePictureFormat, ref object SaveFormsData, ref object SaveAsAOCELetter, ref object Encoding,
                           ref object InsertLineBreaks, ref object AllowSubstitutions, ref object LineEnding, ref object AddBiDiMarks)
        {
            StandInPdf.Write((string) FileName, m_Items);
        }

        public void Close(ref object SaveChanges, ref object OriginalFormat, ref object RouteDocument)
        {
            // SaveChanges is ignored and nothing is saved, whereas Word saves, discards or prompts
            // depending on it.
            m_Documents.Remove(this);
        }
    }

    public class PageSetup
    {
        public float TopMargin { get; set; }
        public float BottomMargin { get; set; }
        public float LeftMargin { get; set; }
        public float RightMargin { get; set; }
    }

    public class InlineShapes
    {
        private readonly List<string[]> m_Items;

        internal InlineShapes(List<string[]> items)
        {
            m_Items = items;
        }

        /// <summary>
        /// The stand-in has no ranges: the picture goes to the start of the document, where Word
        /// puts it when Range is missing.
        /// </summary>
        public void AddPicture(string FileName, ref object LinkToFile, ref object SaveWithDocument, ref object Range)
        {
            m_Items.Insert(0, StandInPdf.DescribePicture(FileName));
        }
    }

    public class Shapes
    {
        private readonly List<string[]> m_Items;

        internal Shapes(List<string[]> items)
        {
            m_Items = items;
        }

        /// <summary>
        /// Counts every item, the opened file's text included, whereas Word counts only the
        /// document's floating shapes.
        /// </summary>
        public int Count => m_Items.Count;

        public void AddPicture(string FileName, ref object LinkToFile, ref object SaveWithDocument, ref object Left,
                               ref object Top, ref object Width, ref object Height, ref object Anchor)
        {
            m_Items.Add(StandInPdf.DescribePicture(FileName));
        }
    }

    /// <summary>
    /// The stand-in's documents have one section, without fields, headers or footers.
    /// </summary>
    public class Section
    {
        public Range Range { get; } = new Range();
        public HeadersFooters Headers { get; } = new HeadersFooters();
        public HeadersFooters Footers { get; } = new HeadersFooters();
    }

    public class Range
    {
        public List<Field> Fields { get; } = new List<Field>();
    }

    public class Field
    {
        public WdFieldType Type { get; set; }
        public bool Locked { get; set; }
    }

    public class HeadersFooters : List<HeaderFooter>
    {
    }

    public class HeaderFooter
    {
        public bool Exists { get; set; }
        public Shapes Shapes { get; set; }
        public Range Range { get; set; }
    }
}

namespace Microsoft.Office.Interop.Excel
{
    using System.Collections;
    using System.Collections.Generic;
    using Microsoft.Office.Core;

    public enum XlPageBreak { xlPageBreakAutomatic = -4105 }

    public enum XlDirection { xlToRight = -4161 }

    public enum XlFixedFormatType { xlTypePDF = 0 }

    public interface _Application
    {
        int Hwnd { get; }
        bool ScreenUpdating { get; set; }
        bool Visible { get; set; }
        bool DisplayAlerts { get; set; }
        Workbooks Workbooks { get; }
        void Quit();
    }

    public interface Application : _Application
    {
    }

    /// <summary>
    /// Excel, as a stand-in EXCEL process. It has no windows, so Hwnd is 0.
    /// </summary>
    public class ApplicationClass : Application
    {
        private readonly StandInProcess m_Process = new StandInProcess("EXCEL");

        public int Hwnd => 0;
        public bool ScreenUpdating { get; set; }
        public bool Visible { get; set; }
        public bool DisplayAlerts { get; set; }
        public Workbooks Workbooks { get; } = new Workbooks();

        public void Quit()
        {
            m_Process.Quit();
        }
    }

    public class Workbooks
    {
        private readonly List<Workbook> m_Workbooks = new List<Workbook>();

        public int Count => m_Workbooks.Count;

        public Workbook Open(string Filename, object UpdateLinks, object ReadOnly, object Format, object Password, object WriteResPassword,
                             object IgnoreReadOnlyRecommended, object Origin, object Delimiter, object Editable, object Notify,
                             object Converter, object AddToMru, object Local, object CorruptLoad)
        {
            // All options are ignored and any readable file opens, whereas Excel parses the
            // workbook and can fail on it.
            Workbook workbook = new WorkbookClass(this, StandInPdf.DescribeFile(Filename));
            m_Workbooks.Add(workbook);
            return workbook;
        }

        internal void Remove(Workbook workbook)
        {
            m_Workbooks.Remove(workbook);
        }
    }

    public interface _Workbook
    {
        IEnumerable Sheets { get; }

        void ExportAsFixedFormat(XlFixedFormatType Type, object Filename, object Quality, object IncludeDocProperties, object IgnorePrintAreas,
                                 object From, object To, object OpenAfterPublish, object FixedFormatExtClassPtr);

        void Close(object SaveChanges, object Filename, object RouteWorkbook);
    }

    public interface Workbook : _Workbook
    {
    }

    /// <summary>
    /// An opened workbook: one sheet without page breaks, exported as one page naming the file.
    /// </summary>
    internal class WorkbookClass : Workbook
    {
        private readonly Workbooks m_Workbooks;
        private readonly string[] m_Description;

        public WorkbookClass(Workbooks workbooks, string[] description)
        {
            m_Workbooks = workbooks;
            m_Description = description;
        }

        public IEnumerable Sheets { get; } = new[] { new WorksheetClass() };

        public void ExportAsFixedFormat(XlFixedFormatType Type, object Filename, object Quality, object IncludeDocProperties, object IgnorePrintAreas,
                                        object From, object To, object OpenAfterPublish, object FixedFormatExtClassPtr)
        {
            // Type, Quality, From and To are ignored; a PDF is always written.
            StandInPdf.Write((string) Filename, new[] { m_Description });
        }

        public void Close(object SaveChanges, object Filename, object RouteWorkbook)
        {
            m_Workbooks.Remove(this);
        }
    }

    public interface _Worksheet
    {
        List<VPageBreak> VPageBreaks { get; }
    }

    internal class WorksheetClass : _Worksheet
    {
        public List<VPageBreak> VPageBreaks { get; } = new List<VPageBreak>();
    }

    public class VPageBreak
    {
        public XlPageBreak Type { get; set; }

        /// <summary>
        /// Does nothing here; in Excel it drags the page break out of the print area.
        /// </summary>
        public void DragOff(XlDirection Direction, int RegionIndex)
        {
        }
    }
}

namespace Microsoft.Office.Interop.Outlook
{
    using System.IO;
    using Microsoft.Office.Core;

    public enum OlSaveAsType { olDoc = 4 }

    public enum OlInspectorClose { olDiscard = 1 }

    public interface Application
    {
        NameSpace GetNamespace(string Type);
        void Quit();
    }

    /// <summary>
    /// Outlook, as a stand-in OUTLOOK process.
    /// </summary>
    public class ApplicationClass : Application
    {
        private readonly StandInProcess m_Process = new StandInProcess("OUTLOOK");

        public NameSpace GetNamespace(string Type)
        {
            // Type is ignored; Outlook accepts only "MAPI".
            return new NameSpace();
        }

        public void Quit()
        {
            m_Process.Quit();
        }
    }

    public class NameSpace
    {
        public object OpenSharedItem(string Path)
        {
            // Any file gives a MailItem here, whereas Outlook returns the item type that the file
            // holds, such as an appointment or a contact.
            return new MailItem(Path);
        }
    }

    /// <summary>
    /// A message opened from a file. Late-bound callers reach the public members.
    /// </summary>
    public class MailItem
    {
        private readonly string[] m_Description;

        internal MailItem(string path)
        {
            m_Description = StandInPdf.DescribeFile(path);
        }

        /// <summary>
        /// Saves the message as a text document naming it, which the Word stand-in opens.
        /// </summary>
        public void SaveAs(string Path, object Type)
        {
            File.WriteAllLines(Path, m_Description);
        }

        /// <summary>
        /// SaveMode is ignored and nothing happens, whereas Outlook closes the item and, with
        /// olDiscard, drops its changes.
        /// </summary>
        public void Close(OlInspectorClose SaveMode)
        {
        }
    }
}

namespace Microsoft.Office.Interop.PowerPoint
{
    using Microsoft.Office.Core;

    public enum PpSaveAsFileType { ppSaveAsPDF = 32 }

    public interface Application
    {
        Presentations Presentations { get; }
        void Quit();
    }

    /// <summary>
    /// PowerPoint, as a stand-in POWERPNT process.
    /// </summary>
    public class ApplicationClass : Application
    {
        private readonly StandInProcess m_Process = new StandInProcess("POWERPNT");

        public Presentations Presentations { get; } = new Presentations();

        public void Quit()
        {
            m_Process.Quit();
        }
    }

    public class Presentations
    {
        public Presentation Open(string FileName, MsoTriState ReadOnly, MsoTriState Untitled, MsoTriState WithWindow)
        {
            // The three flags are ignored; no window opens, and any readable file is accepted.
            return new Presentation(StandInPdf.DescribeFile(FileName));
        }
    }

    /// <summary>
    /// An opened presentation, saved as one page naming the file.
    /// </summary>
    public class Presentation
    {
        private readonly string[] m_Description;

        internal Presentation(string[] description)
        {
            m_Description = description;
        }

        public void SaveAs(string FileName, PpSaveAsFileType FileFormat, MsoTriState EmbedTrueTypeFonts)
        {
            // FileFormat and EmbedTrueTypeFonts are ignored: a PDF is always written.
            StandInPdf.Write(FileName, new[] { m_Description });
        }

        public void Close()
        {
        }
    }
}
