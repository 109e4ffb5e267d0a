namespace Telvovio.ToPDF.Support
{
    public enum OfficeProduct
    {
        Word,
        Excel
    }
}
