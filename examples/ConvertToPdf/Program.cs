namespace Telvovio.MSOffice.Interop.Examples
{
    using System;
    using System.IO;
    using Telvovio.DocConv.Common;

    /// <summary>
    /// Does the conversion server's part: starts the plug-in and converts each file given into a PDF
    /// beside it.
    /// </summary>
    public static class Program
    {
        public static int Main(string[] args)
        {
            using (GMSOFile2Pdf plugin = new GMSOFile2Pdf())
            {
                string errorText;
                if (!plugin.Initialise(out errorText, new GDocConvLog()))
                {
                    Console.WriteLine(errorText);
                    return 1;
                }
                foreach (string file in args)
                {
                    string pdf = Path.ChangeExtension(file, ".pdf");
                    try
                    {
                        plugin.ToPdf(file, ref pdf, out errorText);
                        Console.WriteLine(pdf);
                    }
                    catch (Exception)
                    {
                        Console.WriteLine($"{file}: {errorText}");
                    }
                }
            }
            return 0;
        }
    }
}
