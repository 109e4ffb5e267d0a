namespace Telvovio.ToPDF.Support
{
    using System.Linq;
    using Microsoft.Win32;
    using Telvovio.DocConv.Common;

    public class GSystemInformation
    {
        private static readonly int[] KnownMajorVersions = { 12, 14, 15, 16 };
        private readonly GDocConvLog m_Log;

        public GSystemInformation(GDocConvLog log)
        {
            m_Log = log;
        }

        public bool IsOfficeProductInstalled(OfficeProduct product, out string version)
        {
            return IsOfficeProductInstalled(product, KnownMajorVersions, out version);
        }

        /// <summary>
        /// True when the product is installed in one of the major versions, the newest first;
        /// version is then like "16.0", else "". An installation is the Path value that Office's
        /// setup writes under the version's InstallRoot key.
        /// </summary>
        public bool IsOfficeProductInstalled(OfficeProduct product, int[] supportedMajorVersions, out string version)
        {
            foreach (int major in supportedMajorVersions.OrderByDescending(v => v))
            {
                version = major + ".0";
                using (RegistryKey key = Registry.LocalMachine.OpenSubKey($@"SOFTWARE\Microsoft\Office\{version}\{product}\InstallRoot"))
                {
                    if (!string.IsNullOrEmpty(key?.GetValue("Path") as string))
                    {
                        m_Log.WriteLn($"{product} {version} is installed", LogSeverity.Debug);
                        return true;
                    }
                }
            }
            version = "";
            m_Log.WriteLn($"{product} of version {string.Join(", ", supportedMajorVersions)} is not installed", LogSeverity.Info);
            return false;
        }
    }
}
