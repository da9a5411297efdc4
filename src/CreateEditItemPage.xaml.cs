/*
 * Lets a user find an item by typing or scanning a barcode, shows the found item for editing or
 * prepares a blank form for a new one, and saves the form to the web API with its category links
 * and photos. App.CreateEditItemViewModel is shared state: SelectedItem decides whether saving
 * updates or creates, and ResellerItemCategories feeds every category picker. The lookup field
 * chains background work so that the category load and each text-change search run one after
 * another. Each category picker remembers the category it started with, so saving can work out
 * which links to add or remove. New photos are held in memory as bytes and are uploaded only when
 * the form is saved.
 */
using AlveNex.Models;
using AlveNex.Services;
using AlveNex.ViewModel;
using AlveNex.Views;
using Plugin.Media;
using Plugin.Media.Abstractions;
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Threading.Tasks;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using ZXing.Mobile;
using ZXing.Net.Mobile.Forms;

namespace AlveNex
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class CreateEditItemPage : ContentPage
    {
        /// <summary>
        /// Used as both width and height for every thumbnail, whether it is a new photo or a
        /// downloaded image: 110 on iOS and Android, 55 on other platforms.
        /// </summary>
        readonly int imageDimension = (Device.RuntimePlatform == "iOS" || Device.RuntimePlatform == "Android")
           ? 110
           : 55;
        /// <summary>
        /// One client for the page, shared by the category load, every search and every save.
        /// </summary>
        private QuavizaWebApi webapi = new QuavizaWebApi();
        /// <summary>
        /// Tail of a task chain. It starts as the category load, and each text change appends a
        /// continuation, so searches run after the load and after each other.
        /// </summary>
        private Task lookup;

        public CreateEditItemPage()
        {
            InitializeComponent();
            this.BindingContext = App.CreateEditItemViewModel;
            // A new page's form is empty, so it starts with no item either: saving a form typed
            // without a search creates an item instead of overwriting the one last looked up.
            App.CreateEditItemViewModel.SelectedItem = null;
            // Categories are loaded in the background so the constructor does not block. Lookups
            // run after the load, so their pickers get the whole list.
            lookup = Task.Run(async () =>
            {
                // This runs on a thread-pool thread, so a failed fetch or flattening shows its
                // alert through the main thread.
                try
                {
                    App.CreateEditItemViewModel.ResellerItemCategoryTree = await webapi.GetResellerItemCategoryTree();
                    // Add a "no category" option:
                    App.CreateEditItemViewModel.ResellerItemCategories = new List<ItemCategory>() { new ItemCategory() { Name = "Ingen", Id = -1 } };
                    // The flattening keeps "Ingen" at index 0, which GetIndex falls back to when a
                    // category cannot be found.
                    AddCategoriesToList(0, "", App.CreateEditItemViewModel.ResellerItemCategoryTree.Children, App.CreateEditItemViewModel.ResellerItemCategories);
                }
                catch
                {
                    Xamarin.Forms.Device.BeginInvokeOnMainThread(async () =>
                    {
                        await DisplayAlert("Fejl", "Hent varekategorier mislykkes", "Ok");
                    });
                }
            });
        }

        protected override void OnAppearing()
        {
            // Each time the page appears, input goes straight to the search entry, so typing
            // starts a search at once.
            this.SearchItemEntry.Focus();
        }

        /// <summary>
        /// Walks the tree depth first and appends each category before its descendants. Each name
        /// is rewritten in place to its full path, so the shared ItemCategory objects keep the path
        /// text after this returns.
        /// </summary>
        private void AddCategoriesToList(int level, string path, List<ItemCategory> children, List<ItemCategory> list)
        {
            foreach (var child in children)
            {
                // Worked example: at top level the path is empty, so "A" stays "A"; below it,
                // child "B" becomes "A > B". Trim removes surrounding whitespace from the joined
                // name.
                child.Name = ((!string.IsNullOrEmpty(path) ? path + " > " : "") + child.Name).Trim();
                list.Add(child);
                if (child.Children.Count > 0)
                {
                    // The child's name has already been rewritten, so it becomes the prefix for
                    // its own children: a grandchild "C" becomes "A > B > C".
                    AddCategoriesToList(level++, child.Name, child.Children, list);
                }
            }
        }

        private void CameraImage_Tapped(object sender, EventArgs e)
        {
            var scanner = new ZXingScannerPage();
            Navigation.PushAsync(scanner);
            // The result arrives off the UI thread, so the scanner page is popped and the text is
            // set on the main thread. Setting the text triggers the same search as typing would.
            // The first result stops scanning, so a code that stays in view pops the page once.
            scanner.OnScanResult += (result) =>
            {
                scanner.IsScanning = false;
                Xamarin.Forms.Device.BeginInvokeOnMainThread(async () =>
                {
                    await Navigation.PopAsync();
                    SearchItemEntry.Text = result.Text;
                });
            };
        }

        /// <summary>
        /// Takes a photo and adds it as a thumbnail marked IsNew, with its bytes in Data. Nothing
        /// is sent to the server here; SaveButton_Clicked uploads it later.
        /// </summary>
        private async void AddImageButton_Clicked(object sender, EventArgs e)
        {
            await CrossMedia.Current.Initialize();

            // With no camera, or no photo support, the user gets an alert and no capture is
            // attempted.
            if (!CrossMedia.Current.IsCameraAvailable || !CrossMedia.Current.IsTakePhotoSupported)
            {
                await DisplayAlert("Kamera mangler!", "Kamera mangler", "OK");
                return;
            }

            var mediaOptions = new StoreCameraMediaOptions()
            {
                SaveToAlbum = true,
                Directory = "QuavizaVarer"
            };
            var file = await CrossMedia.Current.TakePhotoAsync(mediaOptions);

            // A null file means no photo was returned, for example when the capture is cancelled,
            // and nothing is added.
            if (file == null)
                return;


            var path = file.AlbumPath;
            byte[] bits;
            // The bytes are copied while the file is open. Data is what gets uploaded, separately
            // from the stream the image source opens for display.
            using (var stream = file.GetStream())
            {
                bits = ReadFully(stream);
            }
            ExtendedImage image = new ExtendedImage
            {
                WidthRequest = imageDimension,
                HeightRequest = imageDimension,
                Margin = new Thickness(5, 5, 5, 5),
                IsNew = true,
                Data = bits
            };
            image.Source = ImageSource.FromStream(() =>
            {
                var stream = file.GetStream();
                // Must dispose here, otherwise the take picture function will fail if called in succession
                file.Dispose();
                return stream;
            });
            ItemImageContainer.Children.Add(image);

        }

        /// <summary>
        /// Copies from the stream's current position to its end into a new array. The input stream
        /// is not disposed here; the caller's using block does that.
        /// </summary>
        public static byte[] ReadFully(Stream input)
        {
            using (MemoryStream ms = new MemoryStream())
            {
                input.CopyTo(ms);
                return ms.ToArray();
            }
        }

        private void SearchItemEntry_TextChanged(object sender, TextChangedEventArgs e)
        {
            // The lookup runs off the UI thread for every keystroke or scan, each after the one
            // before it. Any failure, including an unknown barcode, leaves SelectedItem null, so
            // the page falls into the "Ukendt vare" create branch.
            lookup = lookup.ContinueWith(async _ =>
            {
                // The text is read from this event's args, so each queued search uses the value
                // typed at that moment even when it runs later. Unwrap makes lookup wait for the
                // awaited search inside this async body, not just for its start. The continuation
                // runs whether or not the task before it faulted.
                string barcodeSearch = e.NewTextValue;

                try
                {
                    // Empty text, as left by the reset after a save, clears SelectedItem without
                    // calling the server.
                    if (!string.IsNullOrEmpty(barcodeSearch))
                    {
                        App.CreateEditItemViewModel.SelectedItem = await webapi.ItemSearch(barcodeSearch);
                    }
                    else
                    {
                        App.CreateEditItemViewModel.SelectedItem = null;
                    }
                }
                catch
                {
                    App.CreateEditItemViewModel.SelectedItem = null;
                }

                // Control updates must happen on the main thread. The category and image fetches
                // below also run there, and any error from them is shown in an alert.
                Xamarin.Forms.Device.BeginInvokeOnMainThread(async () =>
                {
                    try
                    {
                        // Clearing both containers on every result keeps pickers and thumbnails
                        // from an earlier item out of the form. It also drops new photos that were
                        // never saved.
                        ItemImageContainer.Children.Clear();
                        ItemCategoryContainer.Children.Clear();
                        ItemNoEntry.IsEnabled = true;
                        // The searched text is the default item number, so an unknown code
                        // pre-fills the number for a new item.
                        ItemNoEntry.Text = barcodeSearch;
                        if (App.CreateEditItemViewModel.SelectedItem != null)
                        {
                            // Found an item! Display it in the UI.
                            SearchStatusLabel.Text = "";
                            updateStockQuantity.IsVisible = true;
                            ItemNoEntry.Text = App.CreateEditItemViewModel.SelectedItem.Sku;
                            // The number of an existing item cannot be edited. Its absolute stock
                            // is locked too, and stock changes go through the change entry, which
                            // saving sends as stockQuantityChange.
                            ItemNoEntry.IsEnabled = false;
                            ItemNameEntry.Text = App.CreateEditItemViewModel.SelectedItem.Name;
                            ItemDescriptionEditor.Text = App.CreateEditItemViewModel.SelectedItem.Description;
                            // A missing price shows as empty text, and saving parses empty text
                            // back to a null price.
                            ItemPriceEntry.Text = (App.CreateEditItemViewModel.SelectedItem.Price.HasValue) ? App.CreateEditItemViewModel.SelectedItem.Price.ToString() : "";
                            ItemStockQuantityEntry.Text = (App.CreateEditItemViewModel.SelectedItem.StockQuantity.HasValue) ? App.CreateEditItemViewModel.SelectedItem.StockQuantity.ToString() : "";
                            ItemStockQuantityEntry.IsEnabled = false;
                            ItemStockQuantityChangeEntry.Text = "";

                            // Lets see which categories this item is a part of:
                            var itemCategories = await webapi.GetItemCategories(App.CreateEditItemViewModel.SelectedItem.Id);
                            // Gives each existing category its own picker, which stores that
                            // category as OriginalItemCategory so saving can detect changes.
                            foreach (var ic in itemCategories)
                            {
                                AddItemCategoryPicker(ic);
                            }
                            // Always add 1 more category!
                            AddItemCategoryPicker(null);

                            // And then see if we can obtain some images here:
                            var itemImages = await webapi.GetItemImages(App.CreateEditItemViewModel.SelectedItem.Id);
                            // Downloaded images get IsNew false and no Data, so saving never
                            // uploads them again.
                            foreach (var img in itemImages)
                            {
                                ExtendedImage image = new ExtendedImage
                                {
                                    WidthRequest = imageDimension,
                                    HeightRequest = imageDimension,
                                    Margin = new Thickness(5, 5, 5, 5),
                                    IsNew = false,
                                    Data = null,
                                    Source = ImageSource.FromUri(new System.Uri(img.Uri))
                                };
                                ItemImageContainer.Children.Add(image);

                            }
                        }
                        else
                        {
                            // For empty text with no item, the other fields are left as they are.
                            // Only the containers are cleared and the item number is emptied.
                            if (!string.IsNullOrEmpty(barcodeSearch))
                            {
                                SearchStatusLabel.Text = "Ukendt vare";
                                ItemStockQuantityEntry.IsEnabled = true;
                                updateStockQuantity.IsVisible = false;
                                ItemNameEntry.Text = "";
                                ItemDescriptionEditor.Text = "";
                                ItemPriceEntry.Text = "";
                                ItemStockQuantityChangeEntry.Text = "";
                                ItemStockQuantityEntry.Text = "";
                                // A new item starts with a single empty category picker.
                                AddItemCategoryPicker(null);
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        await DisplayAlert("Fejl", ex.Message, "OK");
                    }
                });
            }).Unwrap();
        }
        /// <summary>
        /// Every picker shares the flattened ResellerItemCategories list. A picker given a category
        /// preselects it; otherwise it is flagged as the spare empty picker.
        /// </summary>
        private void AddItemCategoryPicker(ItemCategory selectedItemCategory)
        {
            var picker = new ExtendedPicker()
            {
                Title = "Tilføj varekategori",
                Margin = new Thickness(0, 0, 0, 10),
                OriginalItemCategory = selectedItemCategory,
                ItemDisplayBinding = new Binding("Name"),
                ItemsSource = App.CreateEditItemViewModel.ResellerItemCategories
            };
            picker.SelectedIndexChanged += Picker_SelectedIndexChanged;
            if (selectedItemCategory != null)
            {
                // A category that is not in the list maps to index 0, the "Ingen" entry.
                picker.SelectedIndex = GetIndex(App.CreateEditItemViewModel.ResellerItemCategories, selectedItemCategory);
            }
            else
            {
                picker.DefaultEmptyPicker = true;
            }
            ItemCategoryContainer.Children.Add(picker);
        }
        /// <summary>
        /// Choosing a value in the spare picker clears its flag and appends a new empty picker, so
        /// the form keeps one spare. Pickers without the flag add nothing.
        /// </summary>
        private void Picker_SelectedIndexChanged(object sender, EventArgs e)
        {
            ExtendedPicker picker = sender as ExtendedPicker;
            if (picker.DefaultEmptyPicker == true)
            {
                picker.DefaultEmptyPicker = false;
                AddItemCategoryPicker(null);
            }
        }
        /// <summary>
        /// Matches by Id rather than by reference, since the item's categories come from a separate
        /// call. It returns 0 for null or for no match.
        /// </summary>
        private int GetIndex(List<ItemCategory> itemCategories, ItemCategory selectedItemCategory)
        {
            if (selectedItemCategory == null)
            {
                return 0; // Must be the default "ingen" item
            }
            for (int i = 0; i < itemCategories.Count; i++)
            {
                if (itemCategories[i].Id == selectedItemCategory.Id)
                {
                    return i;
                }
            }
            return 0;
        }

        /// <summary>
        /// Text that does not parse, including empty text, counts as 0, so the first tap gives "1";
        /// for example, "3" becomes "4".
        /// </summary>
        private void AddToStockQuantityChange_Clicked(object sender, EventArgs e)
        {
            int newQuantityChange;
            if (Int32.TryParse(ItemStockQuantityChangeEntry.Text, out newQuantityChange))
            {
                newQuantityChange += 1;
                ItemStockQuantityChangeEntry.Text = newQuantityChange.ToString();
            }
            else
            {
                ItemStockQuantityChangeEntry.Text = "1";
            }
        }

        /// <summary>
        /// Works like the add handler: unparsable text gives "-1", and "0" becomes "-1".
        /// </summary>
        private void SubtrackFromStockQuantityChange_Clicked(object sender, EventArgs e)
        {
            int newQuantityChange;
            if (Int32.TryParse(ItemStockQuantityChangeEntry.Text, out newQuantityChange))
            {
                newQuantityChange -= 1;
                ItemStockQuantityChangeEntry.Text = newQuantityChange.ToString();
            }
            else
            {
                ItemStockQuantityChangeEntry.Text = "-1";
            }
        }

        /// <summary>
        /// Saves on a background thread, with IsLoading raised for the whole run. A null
        /// SelectedItem means create, which sends the absolute stock quantity. Otherwise it updates
        /// the item and sends only the stock change.
        /// </summary>
        private void SaveButton_Clicked(object sender, EventArgs e)
        {
            Task.Run(async () =>
            {
                App.CreateEditItemViewModel.IsLoading = true;
                try
                {
                    bool operationCompleted = true;

                    decimal? price = null;
                    int? stockQuantity = null;
                    int? stockQuantityChange = null;

                    // Empty or unparsable entries stay null rather than failing the save.
                    // decimal.TryParse uses the current culture's number format.
                    if (decimal.TryParse(ItemPriceEntry.Text, out decimal newPrice))
                    {
                        price = newPrice;
                    }
                    if (int.TryParse(ItemStockQuantityEntry.Text, out int newStockQuantity))
                    {
                        stockQuantity = newStockQuantity;
                    }
                    if (int.TryParse(ItemStockQuantityChangeEntry.Text, out int newStockQuantityChange))
                    {
                        stockQuantityChange = newStockQuantityChange;
                    }

                    int itemId = 0;

                    // Example: an unknown barcode leaves SelectedItem null, so the item is created
                    // and the returned item is stored. Its Id is then used for the category links
                    // and images below.
                    if (App.CreateEditItemViewModel.SelectedItem == null)
                    {
                        // Create the item:
                        App.CreateEditItemViewModel.SelectedItem = await webapi.CreateItem(ItemNoEntry.Text, ItemNameEntry.Text, ItemDescriptionEditor.Text, price, stockQuantity);
                        itemId = App.CreateEditItemViewModel.SelectedItem.Id;
                    }
                    else
                    {
                        // Update the item:
                        itemId = App.CreateEditItemViewModel.SelectedItem.Id;
                        await webapi.UpdateItem(itemId, ItemNoEntry.Text, ItemNameEntry.Text, ItemDescriptionEditor.Text, price, stockQuantityChange);
                    }

                    // Check if we have some categories selected. ToList takes a snapshot, as for the
                    // images below:
                    foreach (View element in ItemCategoryContainer.Children.ToList())
                    {
                        ExtendedPicker picker = element as ExtendedPicker;
                        if (picker != null)
                        {
                            // Cases: a new picker with a real selection adds a link, but "Ingen"
                            // (Id -1) adds nothing. A changed picker removes the old link, then
                            // adds the new one unless it is "Ingen". For example, original 5 and
                            // selected 7 removes 5 and adds 7, while original 5 and selected
                            // "Ingen" only removes 5. Unchanged or unselected pickers do nothing.
                            if (picker.OriginalItemCategory == null && picker.SelectedItem != null)
                            {
                                // If original item category is null, but the picker has an item category - create a connection
                                if (((ItemCategory)picker.SelectedItem).Id > 0)
                                {
                                    await webapi.AddItemCategory(itemId, ((ItemCategory)picker.SelectedItem).Id);
                                }
                            }
                            else if (picker.OriginalItemCategory != null && picker.SelectedItem != null && picker.OriginalItemCategory.Id != ((ItemCategory)picker.SelectedItem).Id)
                            {
                                if (!await webapi.RemoveItemCategory(itemId, picker.OriginalItemCategory.Id))
                                {
                                    await DisplayAlert("Fejl", "Der opstod en fejl under fjernelse af den gamle varekategori", "OK");
                                }
                                // Add the new one? Hvis det er ingen kategori, skal den ikke tilføjes:
                                if (((ItemCategory)picker.SelectedItem).Id > 0)
                                {
                                    if (!await webapi.AddItemCategory(itemId, ((ItemCategory)picker.SelectedItem).Id))
                                    {
                                        await DisplayAlert("Fejl", "Der opstod en fejl under tilføjelsen af den nye varekategori", "OK");
                                    }
                                }
                            }
                        }
                    }
                    // Only new images are uploaded. A successful upload clears IsNew, so a later
                    // save of the same form does not send it again.
                    var images = ItemImageContainer.Children.Where(m => m.GetType() == typeof(ExtendedImage)).ToList();
                    foreach (View element in images)
                    {
                        ExtendedImage extendedImage = element as ExtendedImage;
                        if (extendedImage != null)
                        {
                            if (extendedImage.IsNew)
                            {
                                var isUploaded = await webapi.AddItemImage(itemId, extendedImage.Data);
                                if (isUploaded == false)
                                {
                                    // A failed upload skips the reset at the end so the form stays
                                    // filled. The item and category changes above have already
                                    // been sent.
                                    operationCompleted = false;
                                    Xamarin.Forms.Device.BeginInvokeOnMainThread(async () => await DisplayAlert("Fejl", "Der opstod en fejl under billede oploaden", "OK"));
                                }
                                else
                                {
                                    extendedImage.IsNew = false;
                                }
                            }
                        }
                    }
                    if (operationCompleted)
                    {
                        Xamarin.Forms.Device.BeginInvokeOnMainThread(() =>
                        {
                            // Clearing the search text raises TextChanged, which queues an empty
                            // lookup; that lookup also nulls SelectedItem and clears the
                            // containers.
                            SearchItemEntry.Text = "";
                            ItemNoEntry.Text = "";
                            ItemNameEntry.Text = "";
                            ItemDescriptionEditor.Text = "";
                            ItemPriceEntry.Text = "";
                            ItemStockQuantityEntry.Text = "";
                            ItemStockQuantityChangeEntry.Text = "";
                            ItemImageContainer.Children.Clear();
                            ItemCategoryContainer.Children.Clear();
                            App.CreateEditItemViewModel.SelectedItem = null;
                        });
                    }
                }
                catch (Exception ex)
                {
                    // Save errors are shown on the UI thread, and IsLoading is still reset below
                    // because the exception is caught here.
                    Xamarin.Forms.Device.BeginInvokeOnMainThread(async () => await DisplayAlert("Fejl", ex.Message, "OK"));
                }
                // Reached after a successful run and after a caught failure alike, so the loading
                // state is always lowered.
                App.CreateEditItemViewModel.IsLoading = false;
            });
        }
    }
}
