namespace Telvovio.General
{
    using System.Collections.Generic;

    /// <summary>
    /// The product's message table, keyed by number: 2950xxxx are titles, 2955xxxx are texts.
    /// </summary>
    public static class GResources
    {
        private static readonly Dictionary<int, string> Texts = new Dictionary<int, string>
        {
            { 29500002, "Outlook error" },
            { 29500003, "Conversion timeout" },
            { 29500004, "Unknown file type" },
            { 29500005, "Corrupt document" },
            { 29550001, "Microsoft Office is not installed: Word and Excel of version 12, 14, 15 or 16 are needed." },
            { 29550002, "Files of type {0} cannot be converted to PDF." },
            { 29550004, "Outlook could not be started." },
            { 29550009, "The conversion did not finish within the time limit." },
            { 29550010, "The file has no extension." },
            { 29550011, "Word reports that the document is corrupt." }
        };

        /// <summary>
        /// The text of the code, formatted with the args; an unknown code gives a text that names it.
        /// </summary>
        public static string GetResourceText(int code, params object[] args)
        {
            string text;
            return Texts.TryGetValue(code, out text) ? string.Format(text, args) : $"Message {code}";
        }
    }
}
