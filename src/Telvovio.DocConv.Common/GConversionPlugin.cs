namespace Telvovio.DocConv.Common
{
    using System.Collections.Generic;

    /// <summary>
    /// Base class of the conversion plug-ins.
    /// </summary>
    public abstract class GConversionPlugin
    {
        private readonly Dictionary<int, string> m_Params = new Dictionary<int, string>();

        /// <summary>
        /// Keeps the value under its type; a later value of the same type replaces it.
        /// </summary>
        public void SetParam(int type, string value)
        {
            m_Params[type] = value;
        }
    }
}
