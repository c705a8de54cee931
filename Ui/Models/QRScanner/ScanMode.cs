namespace Toolbox.Mobile.Ui.Models.QRScanner
{
    /// <summary>
    /// What a scan request reads.
    /// </summary>
    public enum ScanMode
    {
        BarCode,
        QRCode
    }
}
