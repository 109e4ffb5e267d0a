namespace Telvovio.DocConv.Common
{
    /// <summary>
    /// What a conversion server drives an external converter through.
    /// </summary>
    public interface IGExternalConverter
    {
        void SetParam(int type, string value);
    }
}
