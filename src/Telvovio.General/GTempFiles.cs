namespace Telvovio.General
{
    using System;
    using System.IO;

    public static class GTempFiles
    {
        /// <summary>
        /// The plug-in's folder under the system temp folder, created when missing.
        /// </summary>
        public static string GetTempDirectory()
        {
            return Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "Telvovio.MSOffice.Interop")).FullName;
        }

        /// <summary>
        /// Creates an empty file with a unique name and the given extension (dot included) in the
        /// directory and returns its path.
        /// </summary>
        public static string CreateTempFile(string directory, string extension)
        {
            string path = Path.Combine(directory, Guid.NewGuid().ToString("N") + extension);
            new FileStream(path, FileMode.CreateNew).Dispose();
            return path;
        }
    }
}
