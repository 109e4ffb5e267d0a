namespace Telvovio.DocConv.Common
{
    using System.Diagnostics;

    /// <summary>
    /// An application instance and the process that runs it.
    /// </summary>
    public class GApplicationProcess<T> where T : class
    {
        public GApplicationProcess(Process process, T application)
        {
            Process = process;
            Application = application;
        }

        public Process Process { get; }

        /// <summary>
        /// Null once the application has been released.
        /// </summary>
        public T Application { get; set; }

        public bool IsInUse { get; set; }
    }
}
