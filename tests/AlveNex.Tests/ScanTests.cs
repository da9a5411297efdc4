/*
 * Checks, on both pages with a barcode field, that tapping the camera image opens the scanner page
 * and that a scanned code fills that page's barcode entry and returns to it.
 */
using Xamarin.Forms;
using Xunit;
using ZXing.Net.Mobile.Forms;
using static AlveNex.Tests.Harness;

namespace AlveNex.Tests
{
    public class ScanTests
    {
        [Theory]
        [InlineData("btnGotoItemCountningPage", "txtBarcode")]
        [InlineData("btnGotoCreateEditItemPage", "SearchItemEntry")]
        public void ScannedCodeLandsInTheBarcodeFieldAndTheScannerCloses(string dashboardButton, string barcodeEntry)
        {
            var app = SignedIn();
            var page = Open<Page>(app, dashboardButton);

            TapCamera(page);
            WaitFor(() => Current(app) is ZXingScannerPage);
            // The code stays in view for two frames.
            OnUi(() =>
            {
                ((ZXingScannerPage)Current(app)).ReadCode("1001");
                ((ZXingScannerPage)Current(app)).ReadCode("1001");
            });

            WaitFor(() => Current(app) == page && page.FindByName<Entry>(barcodeEntry).Text == "1001");
            // The page is still on top after the code landed, so the repeated read did not
            // navigate back past it.
            Assert.Same(page, OnUi(() => Current(app)));
        }
    }
}
