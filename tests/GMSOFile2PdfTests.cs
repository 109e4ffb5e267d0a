namespace Telvovio.MSOffice.Interop.Tests
{
    using System;
    using System.Diagnostics;
    using System.Drawing;
    using System.Drawing.Imaging;
    using System.IO;
    using System.Linq;
    using System.Text;
    using System.Text.RegularExpressions;
    using Telvovio.DocConv.Common;
    using Telvovio.General;
    using Xunit;

    /// <summary>
    /// The plug-in's jobs, each through an initialised GMSOFile2Pdf as a host joins it, on files
    /// made in a temporary folder.
    /// </summary>
    public class GMSOFile2PdfTests : IDisposable
    {
        private readonly GMSOFile2Pdf m_Plugin = new GMSOFile2Pdf();
        private readonly string m_Folder = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"))).FullName;
        private readonly bool m_Initialised;
        private readonly string m_ErrorText;

        public GMSOFile2PdfTests()
        {
            m_Initialised = m_Plugin.Initialise(out m_ErrorText, new GDocConvLog());
        }

        public void Dispose()
        {
            m_Plugin.Dispose();
            Directory.Delete(m_Folder, true);
        }

        private string Source(string name, string text)
        {
            string path = Path.Combine(m_Folder, name);
            File.WriteAllText(path, text);
            return path;
        }

        /// <summary>
        /// Converts the file into a PDF beside it and returns the PDF's text.
        /// </summary>
        private string Convert(string source)
        {
            string pdf = Path.ChangeExtension(source, ".pdf");
            m_Plugin.ToPdf(source, pdf);
            return File.ReadAllText(pdf);
        }

        /// <summary>
        /// A conversion through Word: the PDF is written, then Mono's Marshal.FinalReleaseComObject
        /// throws, as there is no COM here. Returns the PDF's text.
        /// </summary>
        private string ConvertUntilComRelease(string source)
        {
            string pdf = Path.ChangeExtension(source, ".pdf");
            ArgumentException error = Assert.Throws<ArgumentException>(() => m_Plugin.ToPdf(source, pdf));
            Assert.StartsWith("Value must be a Com object", error.Message);
            return File.ReadAllText(pdf);
        }

        private static int CountPages(string pdf)
        {
            return Regex.Matches(pdf, "/Type /Page ").Count;
        }

        [Fact]
        public void Initialise_finds_office_16()
        {
            Assert.True(m_Initialised);
            Assert.Equal("", m_ErrorText);
            Assert.True(GMSOFile2Pdf.ValidOfficeVersion(out string version, new GDocConvLog()));
            Assert.Equal("16.0", version);
        }

        [Fact]
        public void Supported_types_match_with_or_without_the_dot_in_any_case()
        {
            Assert.True(m_Plugin.IsSupportedType("docx"));
            Assert.True(m_Plugin.IsSupportedType(".XLSX"));
            Assert.True(m_Plugin.IsSupportedType("msg"));
            Assert.False(m_Plugin.IsSupportedType(".zip"));
        }

        [Fact]
        public void A_document_goes_through_word()
        {
            Assert.Contains("letter.docx", ConvertUntilComRelease(Source("letter.docx", "Dear reader")));
        }

        [Fact]
        public void Spreadsheets_share_one_excel_from_the_pool()
        {
            int before = Process.GetProcessesByName("EXCEL").Length;
            Assert.Contains("first.csv", Convert(Source("first.csv", "a,b")));
            Assert.Contains("second.csv", Convert(Source("second.csv", "c,d")));
            Assert.Equal(before + 1, Process.GetProcessesByName("EXCEL").Length);

            // A failed export closes its workbook, so the next one is alone in the pooled Excel.
            string source = Source("third.csv", "e,f");
            Assert.Throws<DirectoryNotFoundException>(() => m_Plugin.ToPdf(source, Path.Combine(m_Folder, "missing", "third.pdf")));
            StringWriter log = new StringWriter();
            TextWriter error = Console.Error;
            Console.SetError(log);
            try
            {
                Convert(Source("fourth.csv", "g,h"));
            }
            finally
            {
                Console.SetError(error);
            }
            Assert.Contains("Workbooks count: 0", log.ToString());
        }

        [Fact]
        public void Pictures_give_a_page_each_and_tiff_pages_keep_their_order()
        {
            string tiff = Path.Combine(m_Folder, "pages.tif");
            File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "data", "pages.tif"), tiff);
            string pdf = Convert(tiff);
            Assert.Equal(3, CountPages(pdf));
            Assert.True(pdf.IndexOf("10 x 10") < pdf.IndexOf("20 x 10") && pdf.IndexOf("20 x 10") < pdf.IndexOf("30 x 10"), pdf);

            string png = Path.Combine(m_Folder, "dot.png");
            using (Bitmap bitmap = new Bitmap(4, 3))
            {
                bitmap.Save(png, ImageFormat.Png);
            }
            pdf = Convert(png);
            Assert.Equal(1, CountPages(pdf));
            Assert.Contains("dot.png, 4 x 3 pixels", pdf);
        }

        [Fact]
        public void A_presentation_gets_a_powerpoint_of_its_own_that_is_gone_afterwards()
        {
            Assert.Contains("slides.pptx", Convert(Source("slides.pptx", "slides")));
            Assert.Empty(Process.GetProcessesByName("POWERPNT"));
        }

        [Fact]
        public void A_message_goes_through_outlook_and_word_and_outlook_is_gone_afterwards()
        {
            Assert.Contains("mail.msg", ConvertUntilComRelease(Source("mail.msg", "message")));
            Assert.Empty(Process.GetProcessesByName("OUTLOOK"));
        }

        [Fact]
        public void Bytes_become_pdf_bytes_and_no_temporary_file_stays()
        {
            string[] before = Directory.GetFiles(GTempFiles.GetTempDirectory());
            m_Plugin.ToPdf(Encoding.ASCII.GetBytes("a,b\n1,2\n"), "report.csv", out byte[] pdf);
            Assert.StartsWith("%PDF-", Encoding.ASCII.GetString(pdf));
            Assert.Contains("1,2", Encoding.ASCII.GetString(pdf));
            Assert.Equal(before, Directory.GetFiles(GTempFiles.GetTempDirectory()));
        }

        [Fact]
        public void File_to_file_gives_true_and_refuses_an_unsupported_type_with_its_text()
        {
            string pdf = Path.Combine(m_Folder, "out.pdf");
            Assert.True(m_Plugin.ToPdf(Source("data.csv", "a"), ref pdf, out string errorText));
            Assert.True(File.Exists(pdf));

            string zip = Source("archive.zip", "zip");
            Exception error = Assert.Throws<Exception>(() => m_Plugin.ToPdf(zip, ref pdf, out errorText));
            Assert.Equal(GResources.GetResourceText(29550002, ".zip"), error.Message);
            Assert.Equal("Unsupported file type", errorText);
        }

        [Fact]
        public void Dispose_ends_the_excel_the_plugin_started()
        {
            Process[] before = Process.GetProcessesByName("EXCEL");
            Convert(Source("sheet.csv", "a"));
            Process excel = Process.GetProcessesByName("EXCEL").Single(process => before.All(previous => previous.Id != process.Id));
            m_Plugin.Dispose();
            Assert.True(excel.HasExited);
        }
    }
}
