namespace Telvovio.General
{
    using System;

    /// <summary>
    /// An error told by two texts of the message table: a title and a text.
    /// </summary>
    public class GException : Exception
    {
        public GException(int titleCode, int textCode) : this(titleCode, textCode, null)
        {
        }

        public GException(int titleCode, int textCode, Exception inner)
            : base(GResources.GetResourceText(titleCode) + ": " + GResources.GetResourceText(textCode), inner)
        {
        }
    }
}
