namespace Telvovio.General
{
    using System.IO;

    public static class GIOSupport
    {
        public static void BytesToFile(byte[] data, string path)
        {
            File.WriteAllBytes(path, data);
        }

        public static byte[] FileToBytes(string path)
        {
            return File.ReadAllBytes(path);
        }
    }
}
