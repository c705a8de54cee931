namespace Toolbox.Mobile.Ui.Models.QRScanner
{
    /// <summary>
    /// Why a scan gave no value.
    /// </summary>
    public enum ScanError
    {
        Cancelled
    }
}
