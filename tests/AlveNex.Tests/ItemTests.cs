using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using AlveNex.Models;
using AlveNex.Views;
using Xamarin.Forms;
using Xunit;
using static AlveNex.Tests.Harness;

namespace AlveNex.Tests
{
    public class ItemTests
    {
        private static CreateEditItemPage OpenWithCategories()
        {
            var page = Open<CreateEditItemPage>(SignedIn(), "btnGotoCreateEditItemPage");
            // Categories load after the page opens; a search before that would build pickers
            // without choices.
            WaitFor(() => App.CreateEditItemViewModel.ResellerItemCategories != null);
            return page;
        }

        private static List<ExtendedPicker> Search(CreateEditItemPage page, string barcode, int pickers)
        {
            var container = page.FindByName<StackLayout>("ItemCategoryContainer");
            OnUi(() => page.FindByName<Entry>("SearchItemEntry").Text = barcode);
            // In these tests a known item with one category yields two pickers, its category and
            // an empty one, and an unknown item yields one.
            WaitFor(() => container.Children.Count == pickers);
            // The cast throws if the container holds anything but ExtendedPicker.
            return OnUi(() => container.Children.Cast<ExtendedPicker>().ToList());
        }

        private static string Selected(Picker picker)
        {
            // null stands for no selection (index -1).
            return OnUi(() => picker.SelectedIndex < 0 ? null : picker.Items[picker.SelectedIndex]);
        }

        private static void Save(CreateEditItemPage page)
        {
            OnUi(() => ButtonOf(page, "Gem").SendClicked());
            // A cleared item number together with a finished loading flag marks the save as done
            // and the form as reset.
            WaitFor(() => page.FindByName<Entry>("ItemNoEntry").Text == "" && !App.CreateEditItemViewModel.IsLoading);
        }

        /// <summary>
        /// A number no seeded or earlier test item has.
        /// </summary>
        private static string NewSku()
        {
            // "T" plus the first eight hex digits of a new GUID, e.g. "T3f9a0c12".
            return "T" + Guid.NewGuid().ToString("N").Substring(0, 8);
        }

        private static Item Find(string sku)
        {
            // Single throws unless the search returns exactly one item, so a duplicated number
            // fails the test here.
            return Api<List<Item>>("v1/items/search", new ItemSearch { Barcode = sku }).Single();
        }

        private static List<int> CategoryIds(Item item)
        {
            return Api<List<ItemCategory>>($"v1/items/{item.Id}/categories").Select(c => c.Id).ToList();
        }

        [Fact]
        public void KnownBarcodeFillsAndLocksTheItemAndShowsItsCategoriesAsPaths()
        {
            var page = OpenWithCategories();

            // The number field shows 1002 after this search, so the lookup matches barcodes as
            // well as item numbers.
            var pickers = Search(page, "5701234567908", 2);

            Assert.Equal("1002", OnUi(() => page.FindByName<Entry>("ItemNoEntry").Text));
            Assert.False(OnUi(() => page.FindByName<Entry>("ItemNoEntry").IsEnabled));
            Assert.Equal("Regnjakke", OnUi(() => page.FindByName<Entry>("ItemNameEntry").Text));
            Assert.Equal("4", OnUi(() => page.FindByName<Entry>("ItemStockQuantityEntry").Text));
            // A known item's stock is locked here; it changes through the +/- change entry
            // instead, as a later test shows.
            Assert.False(OnUi(() => page.FindByName<Entry>("ItemStockQuantityEntry").IsEnabled));
            Assert.Equal("Tøj > Jakker", Selected(pickers[0]));
            Assert.Null(Selected(pickers[1]));
            // The choices begin with "Ingen", and each subcategory is shown as its parent's name,
            // " > " and its own name.
            Assert.Equal(new[] { "Ingen", "Tøj", "Tøj > Bukser", "Tøj > Jakker", "Sko", "Sko > Støvler" }, OnUi(() => pickers[1].Items.ToArray()));
        }

        [Fact]
        public void UnknownBarcodeSaysSoAndLeavesTheFieldsOpenForANewItem()
        {
            var page = OpenWithCategories();

            var pickers = Search(page, "9999999", 1);

            Assert.Equal("Ukendt vare", OnUi(() => page.FindByName<Label>("SearchStatusLabel").Text));
            // The searched text is carried into the item number so that a new item can be saved
            // under it.
            Assert.Equal("9999999", OnUi(() => page.FindByName<Entry>("ItemNoEntry").Text));
            Assert.True(OnUi(() => page.FindByName<Entry>("ItemNoEntry").IsEnabled));
            Assert.True(OnUi(() => page.FindByName<Entry>("ItemStockQuantityEntry").IsEnabled));
            Assert.Null(Selected(pickers[0]));
        }

        [Fact]
        public async Task NewItemIsCreatedWithItsCategoryAndPhotoWhichItsLookupShows()
        {
            // Only the round trip of these bytes is checked, so four bytes are enough.
            var photo = Path.GetTempFileName();
            File.WriteAllBytes(photo, new byte[] { 0xFF, 0xD8, 0xFF, 0xD9 });
            var sku = NewSku();
            var page = OpenWithCategories();
            // Set after OpenWithCategories because Start, inside SignedIn, clears this variable.
            Environment.SetEnvironmentVariable("ALVENEX_CAMERA_PHOTO", photo);
            var picker = Search(page, sku, 1)[0];

            OnUi(() =>
            {
                page.FindByName<Entry>("ItemNameEntry").Text = "Hue";
                page.FindByName<Entry>("ItemPriceEntry").Text = "99";
                page.FindByName<Entry>("ItemStockQuantityEntry").Text = "3";
                picker.SelectedIndex = picker.Items.IndexOf("Sko > Støvler");
                ButtonOf(page, "Tilføj billede").SendClicked();
            });
            // The image is added asynchronously, so the save waits until it is shown.
            WaitFor(() => page.FindByName<FlexLayout>("ItemImageContainer").Children.Count == 1);
            Save(page);

            var item = Find(sku);
            Assert.Equal("Hue", item.Name);
            Assert.Equal(99m, item.Price);
            Assert.Equal(3, item.StockQuantity);
            Assert.Equal(new[] { 21 }, CategoryIds(item));
            var image = Api<List<ItemImage>>($"v1/items/{item.Id}/images").Single();
            // The image URI is fetched with a plain client, without a token, and must return the
            // bytes written above.
            Assert.Equal(File.ReadAllBytes(photo), await new HttpClient().GetByteArrayAsync(image.Uri));

            // The second search finds the item, so two pickers appear, and the image container
            // must show exactly the stored URI.
            Search(page, sku, 2);
            WaitFor(() => page.FindByName<FlexLayout>("ItemImageContainer").Children
                .Select(i => (((Image)i).Source as UriImageSource)?.Uri).SequenceEqual(new[] { new Uri(image.Uri) }));
        }

        [Fact]
        public void FormTypedWithoutASearchCreatesNewItemsAndRefusesAnExistingNumber()
        {
            var app = SignedIn();
            // The search for 1001 comes before a second visit to the page, where typed numbers
            // must still create new items and leave 1001 unchanged.
            Search(Open<CreateEditItemPage>(app, "btnGotoCreateEditItemPage"), "1001", 2);
            OnUi(() => app.MainPage.SendBackButtonPressed());
            WaitFor(() => Current(app) is DashboardPage);
            var page = Open<CreateEditItemPage>(app, "btnGotoCreateEditItemPage");
            var skus = new[] { NewSku(), NewSku() };

            foreach (var sku in skus)
            {
                OnUi(() =>
                {
                    page.FindByName<Entry>("ItemNoEntry").Text = sku;
                    page.FindByName<Entry>("ItemNameEntry").Text = "Hue";
                });
                // Each save clears the form, so the second number is typed into an empty form.
                Save(page);
            }
            Assert.Equal("Jeans", Find("1001").Name);
            Assert.Equal(skus, skus.Select(sku => Find(sku).Sku));

            OnUi(() =>
            {
                page.FindByName<Entry>("ItemNoEntry").Text = "1001";
                ButtonOf(page, "Gem").SendClicked();
            });
            // Saving an existing number typed by hand is refused, and the page reports it as an
            // alert.
            WaitForOutput("ALERT Fejl: Create item failed");
            WaitFor(() => !App.CreateEditItemViewModel.IsLoading);
        }

        [Fact]
        public void ExistingItemGetsItsStockChangeAndItsChangedCategory()
        {
            var before = Find("1001");
            var page = OpenWithCategories();
            var pickers = Search(page, "1001", 2);
            Assert.Equal("Tøj > Bukser", Selected(pickers[0]));

            OnUi(() =>
            {
                // Two pluses and one minus leave a stock change of 1, which the save adds to the
                // stored stock.
                ButtonOf(page, "+").SendClicked();
                ButtonOf(page, "+").SendClicked();
                ButtonOf(page, "-").SendClicked();
                pickers[0].SelectedIndex = pickers[0].Items.IndexOf("Sko");
            });
            Assert.Equal("1", OnUi(() => page.FindByName<Entry>("ItemStockQuantityChangeEntry").Text));
            Save(page);

            Assert.Equal(before.StockQuantity + 1, Find("1001").StockQuantity);
            // Only the newly chosen category remains; the old one is removed, not kept beside it.
            Assert.Equal(new[] { 2 }, CategoryIds(before));
        }

        [Fact]
        public void ChoosingIngenRemovesTheCategoryAndAddsNone()
        {
            var page = OpenWithCategories();
            var pickers = Search(page, "2001", 2);

            // Index 0 is "Ingen".
            OnUi(() => pickers[0].SelectedIndex = 0);
            Save(page);

            Assert.Empty(CategoryIds(Find("2001")));
        }

        [Fact]
        public void DeviceWithoutCameraSaysSo()
        {
            var page = OpenWithCategories();

            OnUi(() => ButtonOf(page, "Tilføj billede").SendClicked());

            // With ALVENEX_CAMERA_PHOTO left cleared by Start, the button alerts instead of adding
            // an image.
            WaitForOutput("ALERT Kamera mangler!: Kamera mangler");
            Assert.Empty(OnUi(() => page.FindByName<FlexLayout>("ItemImageContainer").Children));
        }
    }
}
