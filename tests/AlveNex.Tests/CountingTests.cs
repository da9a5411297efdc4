using System.Collections.Generic;
using System.Linq;
using AlveNex.Models;
using Xamarin.Forms;
using Xunit;
using static AlveNex.Tests.Harness;

namespace AlveNex.Tests
{
    public class CountingTests
    {
        private static int CountingsOf1001()
        {
            return Api<List<ItemCounting>>("v1/itemcountings?sku=1001").Count;
        }

        /// <summary>
        /// Waits for all five locations so that setting SelectedIndex does not race the picker's
        /// loading.
        /// </summary>
        private static CountingPage OpenWithLocations()
        {
            var page = Open<CountingPage>(SignedIn(), "btnGotoItemCountningPage");
            WaitFor(() => page.FindByName<Picker>("pickerItemLocation").Items.Count == 5);
            return page;
        }

        [Fact]
        public void CountingIsStoredForTheScannedItemAtTheChosenLocation()
        {
            var page = OpenWithLocations();
            var picker = page.FindByName<Picker>("pickerItemLocation");
            var barcode = page.FindByName<Entry>("txtBarcode");
            var quantity = page.FindByName<Entry>("txtStockQuantity");
            var history = page.FindByName<Grid>("itemCountingsGrid");
            Assert.Equal(new[] { "1: Baglokale", "1: Butik", "2: Vindue", "3: Lager", "4: Kælder" }, OnUi(() => picker.Items.ToArray()));
            var before = CountingsOf1001();

            // 1002's history holds an undated counting, which is listed last.
            OnUi(() =>
            {
                picker.SelectedIndex = 1;
                barcode.Text = "1002";
            });
            // The history grid holds two fixed children plus four per counting, so 10 means two
            // countings for 1002; the same rule gives 2 + 4 * before for 1001 below.
            WaitFor(() => page.FindByName<Label>("lblItemName").Text == "Regnjakke - 1002" && history.Children.Count == 10);
            // Skip(2) passes the two fixed labels; the six that follow are the first counting's
            // four cells and the first two cells of the second counting, whose date cell is empty.
            Assert.Equal(new[] { "01-12-2026 09:30:00", "2: Vindue", "Anna Jensen", "1", "", "1: Butik" },
                OnUi(() => history.Children.OfType<Label>().Skip(2).Take(6).Select(l => l.Text).ToArray()));

            // A code typed key by key: the last text's item and history are what stays.
            OnUi(() =>
            {
                // Sets each prefix of the 13-digit code in turn, so lookups for shorter texts may
                // still be answered after the full one.
                for (int i = 1; i <= 13; i++)
                {
                    barcode.Text = "5701234567892".Substring(0, i);
                }
            });
            // Once the lookups settle, only the full code's item, 1001, and its whole history may
            // remain.
            WaitFor(() => page.FindByName<Label>("lblItemName").Text == "Jeans - 1001" && history.Children.Count == 2 + 4 * before);
            Assert.Contains(OnUi(() => history.Children.OfType<Label>().Select(l => l.Text).ToList()), text => text == "3: Lager");

            // A double tap on Gem stores one counting.
            OnUi(() =>
            {
                quantity.Text = "2";
                // Both clicks run in one UI callback, so the second arrives while the first save
                // is still in progress.
                page.FindByName<Button>("btnSaveCounting").SendClicked();
                page.FindByName<Button>("btnSaveCounting").SendClicked();
            });

            WaitForOutput("ALERT Fejl: Vent venligst...");
            WaitForOutput("TOAST Optælling oprettet");
            WaitFor(() => barcode.Text == "" && quantity.Text == "");
            var countings = Api<List<ItemCounting>>("v1/itemcountings?sku=1001");
            Assert.Equal(before + 1, countings.Count);
            // Location index 1, chosen at the start, stays selected through the barcode changes,
            // and the new counting is the last one returned.
            Assert.Equal("1: Butik", countings.Last().LocationDisplayText);
            Assert.Equal(2, countings.Last().Quantity);
        }

        /// <summary>
        /// Each row leaves out one input: no location (index -1), a barcode that finds no item, or
        /// a quantity never typed (null).
        /// </summary>
        [Theory]
        [InlineData(-1, "1001", "2", "Angiv venligst varelokation")]
        [InlineData(1, "ukendt", "2", "Der kan ikke oprettes en optælling på en ukendt vare")]
        [InlineData(1, "1001", null, "Der opstod en fejl")]
        public void IncompleteCountingAlertsAndStoresNothing(int location, string barcode, string quantity, string message)
        {
            var page = OpenWithLocations();
            var before = CountingsOf1001();

            OnUi(() =>
            {
                page.FindByName<Picker>("pickerItemLocation").SelectedIndex = location;
                page.FindByName<Entry>("txtBarcode").Text = barcode;
            });
            // Waits until the lookup has filled the item label, also for the unknown barcode, so
            // the save does not run ahead of it.
            WaitFor(() => !string.IsNullOrEmpty(page.FindByName<Label>("lblItemName").Text));
            OnUi(() =>
            {
                if (quantity != null)
                {
                    page.FindByName<Entry>("txtStockQuantity").Text = quantity;
                }
                page.FindByName<Button>("btnSaveCounting").SendClicked();
            });

            WaitForOutput("ALERT Fejl: " + message);
            Assert.Equal(before, CountingsOf1001());
            Assert.DoesNotContain("TOAST", Output);
        }
    }
}
