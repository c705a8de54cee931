/*
 * Scanner option bag; Formats defaults to BarcodeFormats.All and AutoRotate to true, and the other
 * flags default to false.
 */
namespace Toolbox.Mobile.Ui.Models.QRScanner
{
    public class BarcodeReaderOptions
    {
        public BarcodeFormat Formats { get; set; } = BarcodeFormats.All;

        public bool AutoRotate { get; set; } = true;

        public bool TryHarder { get; set; }

        public bool TryInverted { get; set; }

        public bool Multiple { get; set; }
    }
}
