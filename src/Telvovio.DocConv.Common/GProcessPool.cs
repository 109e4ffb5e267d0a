namespace Telvovio.DocConv.Common
{
    using System.Collections.Generic;
    using System.Linq;

    /// <summary>
    /// A thread-safe pool of application instances, created and disposed through the delegates.
    /// </summary>
    public class GProcessPool<T> where T : class
    {
        public delegate GApplicationProcess<T> GetNewApplicationProcessDelegate();

        public delegate void DisposeApplicationProcessDelegate(GApplicationProcess<T> process, GDocConvLog log);

        private readonly List<GApplicationProcess<T>> m_Processes = new List<GApplicationProcess<T>>();
        private readonly GetNewApplicationProcessDelegate m_GetNewProcess;
        private readonly DisposeApplicationProcessDelegate m_DisposeProcess;

        public GProcessPool(GetNewApplicationProcessDelegate getNewProcess, DisposeApplicationProcessDelegate disposeProcess)
        {
            m_GetNewProcess = getNewProcess;
            m_DisposeProcess = disposeProcess;
        }

        /// <summary>
        /// Hands out a pooled instance that is not in use, whose application is set and whose
        /// process still runs, else creates one and pools it. Entries found released or exited are
        /// dropped and disposed. With markInUse the instance is marked in use.
        /// </summary>
        public GApplicationProcess<T> GetProcess(bool markInUse)
        {
            lock (m_Processes)
            {
                foreach (GApplicationProcess<T> dead in m_Processes.Where(p => p.Application == null || p.Process == null || p.Process.HasExited).ToList())
                {
                    m_Processes.Remove(dead);
                    m_DisposeProcess(dead, new GDocConvLog());
                }
                GApplicationProcess<T> process = m_Processes.FirstOrDefault(p => !p.IsInUse);
                if (process == null)
                {
                    process = m_GetNewProcess();
                    m_Processes.Add(process);
                }
                if (markInUse)
                {
                    process.IsInUse = true;
                }
                return process;
            }
        }

        public void RemoveProcess(GApplicationProcess<T> process)
        {
            lock (m_Processes)
            {
                m_Processes.Remove(process);
            }
        }
    }
}
