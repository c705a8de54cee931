/*
 * Settable result of one decoded barcode: raw bytes, decoded text, format, metadata keyed by
 * MetadataType, and points of interest.
 */
using Microsoft.Maui.Graphics;

namespace Toolbox.Mobile.Ui.Models.QRScanner
{
    public class BarcodeResult
    {
        public byte[] Raw { get; set; }

        public string Value { get; set; }

        public BarcodeFormat BarcodeFormat { get; set; }

        public System.Collections.Generic.IReadOnlyDictionary<MetadataType, object> Metadata { get; set; }

        public PointF[] PointsOfInterest { get; set; }
    }
}
