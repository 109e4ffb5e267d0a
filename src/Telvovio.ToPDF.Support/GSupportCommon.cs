namespace Telvovio.ToPDF.Support
{
    using System;
    using System.IO;
    using System.Text;
    using System.Threading;
    using Telvovio.DocConv.Common;

    public static class GSupportCommon
    {
        /// <summary>
        /// True when, within seconds from start, the file exists, can be opened, starts with "%PDF-"
        /// and holds "%%EOF"; false otherwise.
        /// </summary>
        public static bool CheckPdfCreated(string file, int seconds, DateTime start, GDocConvLog log)
        {
            do
            {
                try
                {
                    string text = Encoding.ASCII.GetString(File.ReadAllBytes(file));
                    if (text.StartsWith("%PDF-") && text.Contains("%%EOF"))
                    {
                        return true;
                    }
                }
                catch (IOException e)
                {
                    log?.WriteLn($"{file} cannot be read yet: {e.Message}", LogSeverity.Debug);
                }
                Thread.Sleep(200);
            }
            while (DateTime.Now - start < TimeSpan.FromSeconds(seconds));
            return false;
        }
    }
}
