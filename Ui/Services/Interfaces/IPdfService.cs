using System.Collections.ObjectModel;

namespace Toolbox.Mobile.Ui.Services.Interfaces
{
    /// <summary>
    /// Renders the pages of a PDF as images.
    /// </summary>
    public interface IPdfService
    {
        Task<ObservableCollection<ImageSource>?> PdfAsWebViewSource(byte[] contents);
        Task<ObservableCollection<ImageSource>?> PdfAsWebViewSource(string filePath);
        Task<ObservableCollection<ImageSource>?> BundledPdfAsWebViewSource(string filePath);
    }
}
