// Stand-in for the ZXing.Net.Mobile.Forms package, which no registry here serves: the camera's
// barcode scanner page. The host hands it the code that the camera reads, and the page raises
// OnScanResult with it off the UI thread, as the camera does.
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
        public event ZXing.Mobile.ScanResultHandler OnScanResult;

        public void ReadCode(string code)
        {
            var result = new Result(code, null, null, BarcodeFormat.CODE_128);
            Task.Run(() => OnScanResult?.Invoke(result));
        }
    }
}
