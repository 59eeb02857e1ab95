// Stand-in for the package ZXing.Net.Mobile.Forms (not served): the camera is a device, so a scanner
// reports a result when the platform stand-in hands it one; the barcode image encodes its value with
// ZXing.Net.
using ZXing;
using ZXing.Common;
using Xamarin.Forms;

namespace ZXing.Mobile
{
    public class MobileBarcodeScanningOptions
    {
        public bool UseFrontCameraIfAvailable { get; set; }
    }
}

namespace ZXing.Net.Mobile.Forms
{
    public class ZXingScannerView : View
    {
        public delegate void ScanResultDelegate(Result result);
        public event ScanResultDelegate OnScanResult;
        public bool IsScanning { get; set; }
        public ZXing.Mobile.MobileBarcodeScanningOptions Options { get; set; } = new ZXing.Mobile.MobileBarcodeScanningOptions();

        // The platform calls it when the camera has read a code, while scanning.
        public void RaiseScanResult(Result result)
        {
            if (IsScanning) OnScanResult?.Invoke(result);
        }
    }

    public class ZXingScannerPage : ContentPage
    {
        public event ZXingScannerView.ScanResultDelegate OnScanResult;
        public string DefaultOverlayTopText { get; set; }
        public string DefaultOverlayBottomText { get; set; }
        public bool IsScanning { get; set; }

        public void RaiseScanResult(Result result)
        {
            if (IsScanning) OnScanResult?.Invoke(result);
        }
    }

    public class ZXingBarcodeImageView : Image
    {
        public BarcodeFormat BarcodeFormat { get; set; }
        public EncodingOptions BarcodeOptions { get; set; } = new EncodingOptions();
        public string BarcodeValue { get; set; }

        // The code's modules, as the platform draws them.
        public BitMatrix Encode()
        {
            return new MultiFormatWriter().encode(BarcodeValue, BarcodeFormat, BarcodeOptions.Width, BarcodeOptions.Height, BarcodeOptions.Hints);
        }
    }
}
