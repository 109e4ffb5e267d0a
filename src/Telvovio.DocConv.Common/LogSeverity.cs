namespace Telvovio.DocConv.Common
{
    public enum LogSeverity
    {
        Debug,
        Info
    }
}
