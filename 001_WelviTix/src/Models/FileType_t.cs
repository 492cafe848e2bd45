/*
 * Kinds of file passed to the IPlatform save and open pickers.
 */
namespace WelviTix.Models
{
    public enum FileType_t
    {
        ResultsFile = 0,
        TemplateFile,
        ImageFile,
        PdfFile,
        CsvFile
    }
}
