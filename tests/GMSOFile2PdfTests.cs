namespace Telvovio.MSOffice.Interop.Tests
{
    using System.IO;
    using Telvovio.DocConv.Common;
    using Xunit;

    public class GMSOFile2PdfTests
    {
        [Fact]
        public void Initialise_then_a_csv_becomes_a_pdf()
        {
            GMSOFile2Pdf plugin = new GMSOFile2Pdf();
            Assert.True(plugin.Initialise(out string errorText, new GDocConvLog()), errorText);
            string source = Path.Combine(Path.GetTempPath(), "report.csv");
            File.WriteAllText(source, "a,b\n1,2\n");
            string pdf = Path.ChangeExtension(source, ".pdf");
            Assert.True(plugin.ToPdf(source, ref pdf, out errorText));
            Assert.StartsWith("%PDF-", File.ReadAllText(pdf));
            plugin.Dispose();
        }
    }
}
