/*
 * Title and PDF source, given as a file name and/or raw bytes, plus a flag marking bundled
 * resources.
 */
namespace Toolbox.Mobile.Ui.Models
{

    public class PdfView
    {
        public string? Title { get; set; }

        public string? PdfFile { get; set; }


        public byte[]? PdfData{ get; set; }

        public bool IsBundledResource { get; set; }
    };
}
