// Stand-in for the ZXing.Net.Mobile.Forms package, which no registry here serves: the camera's
// barcode scanner page. The host hands it each frame in which the camera reads a code, and the page
// raises OnScanResult with it off the UI thread, one frame at a time and only while IsScanning, as
// the camera does.
using System.Threading.Tasks;
using Xamarin.Forms;
using ZXing;

namespace ZXing.Mobile
{
    public delegate void ScanResultHandler(Result result);
}

namespace ZXing.Net.Mobile.Forms
{
    public class ZXingScannerPage : ContentPage
    {
        private readonly object _camera = new object();

        public event ZXing.Mobile.ScanResultHandler OnScanResult;

        public bool IsScanning { get; set; } = true;

        public void ReadCode(string code)
        {
            var result = new Result(code, null, null, BarcodeFormat.CODE_128);
            Task.Run(() =>
            {
                lock (_camera)
                {
                    if (IsScanning)
                    {
                        OnScanResult?.Invoke(result);
                    }
                }
            });
        }
    }
}
