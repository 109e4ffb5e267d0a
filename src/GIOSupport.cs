/*
 * Asks GTempFiles for a temp file in its temp directory, turning an extension such as "pdf" into
 * ".pdf".
 */
namespace Telvovio.MSOffice.Interop
{
    using Telvovio.General;
    using System;

    public class GIOSupport
    {
        public static string CreateTmpFileName(string extension)
        {
            return GTempFiles.CreateTempFile(GTempFiles.GetTempDirectory(), extension.StartsWith(".") ? extension : ("." + extension));
        }
    }
}
