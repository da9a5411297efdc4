/*
 * Runs a stock-counting screen. A barcode is typed or scanned, the matching item and its earlier
 * countings are looked up, and a new counting is saved with the chosen location and quantity.
 * Shared state lives in App.CountingPageViewModel and App.IsCreatingCounting. Network calls run
 * off the UI thread, and every change to a control is sent back through
 * Device.BeginInvokeOnMainThread. Barcode lookups are chained on one task so they run one after
 * another, and the save reads the SelectedItem that the latest finished lookup left behind.
 */
using AlveNex.Models;
using AlveNex.Services;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Xamarin.Essentials;
using Xamarin.Forms;

namespace AlveNex
{
    public partial class CountingPage : ContentPage
    {
        /// <summary>
        /// One service instance is shared by the location load, the save and every barcode lookup.
        /// </summary>
        QuavizaWebApi webapi = new QuavizaWebApi();
        /// <summary>
        /// Starts as a completed task so the first keystroke's continuation can run at once; each
        /// keystroke then replaces this field with the new end of the chain.
        /// </summary>
        Task lookup = Task.CompletedTask;

        public CountingPage()
        {
            InitializeComponent();

            // Binds the page to the view model held on App, which the handlers below also read and
            // write directly instead of going through bindings.
            BindingContext = App.CountingPageViewModel;

            // Runs the location load in the background so the constructor returns without waiting
            // for the network. The list is sorted by Number, then by Name for locations with the
            // same Number. On failure the alert is shown on the main thread and ItemLocations is
            // left unchanged.
            System.Threading.Tasks.Task.Run(async () => {
                try
                {
                    var searchresult = await webapi.GetItemLocations();
                    App.CountingPageViewModel.ItemLocations = searchresult.OrderBy(m => m.Number).ThenBy(m => m.Name).ToList();

                }
                catch
                {
                    Device.BeginInvokeOnMainThread(async () => await DisplayAlert("Fejl", "Hent vareplaceringer mislykkes", "Ok"));
                }
            });
        }

        protected override void OnAppearing()
        {
            // Puts focus back on the barcode field each time the page is shown, so the next scan
            // or keystroke goes there.
            txtBarcode.Focus();
        }

        void btnLogOff_Clicked(object sender, EventArgs e)
        {
            // Clears the stored user and credentials, then pushes a LoginPage without a navigation
            // bar on top of this page rather than popping it.
            App.User = null;
            App.Username = null;
            App.Password = null;
            var loginPage = new LoginPage();
            NavigationPage.SetHasNavigationBar(loginPage, false);
            Navigation.PushAsync(loginPage);
        }

        void LogOff_Clicked(object sender, EventArgs e)
        {
            // Leaves the logout work to App.LogOff and pops this page without animation, returning
            // to whatever page lies below it.
            App.LogOff();
            Navigation.PopAsync(false);
        }

        void CameraImage_Tapped(object sender, System.EventArgs e)
        {
            var zXingScannerPage = new ZXing.Net.Mobile.Forms.ZXingScannerPage();

            Navigation.PushAsync(zXingScannerPage);

            // The handler is attached after the push, and each tap creates a new scanner page. The
            // first result stops scanning, so a code that stays in view queues only one PopAsync.
            zXingScannerPage.OnScanResult += (result) => 
            {
                zXingScannerPage.IsScanning = false;
                Device.BeginInvokeOnMainThread(async () => 
                {
                    await Navigation.PopAsync();
                    // Setting Text raises TextChanged, so a scanned code goes through the same
                    // lookup chain as typed text.
                    txtBarcode.Text = result.Text;
                    txtStockQuantity.Focus();
                });
            };
        }

        void BtnSaveCounting_Clicked(object sender, EventArgs args)
        {
            // IsCreatingCounting is checked and set here on the UI thread, and released on it, so a
            // second tap is stopped until the first save has ended and cleared its fields.
            var isCreatingCounting = App.IsCreatingCounting;
            App.IsCreatingCounting = true;
            Task.Run(async () =>
            {
                // The value read before the guard was set decides the branch; when a save was
                // already running, only the "please wait" alert is shown.
                if (isCreatingCounting == false)
                {
                    try
                    {
                        // The location is checked before the item, so when both are missing only
                        // the location alert appears.
                        if (App.CountingPageViewModel.SelectedItemLocation == null)
                        {
                            Device.BeginInvokeOnMainThread(async () => await DisplayAlert("Fejl", "Angiv venligst varelokation", "Ok"));
                            return;
                        }
                        else if (App.CountingPageViewModel.SelectedItem == null)
                        {
                            Device.BeginInvokeOnMainThread(async () => await DisplayAlert("Fejl", "Der kan ikke oprettes en optælling på en ukendt vare", "Ok"));
                            return;
                        }

                        // decimal.Parse throws on text that is not a number, including an empty
                        // or untouched quantity field, and the catch shows the generic error alert
                        // instead. It parses with the device's current culture, so the decimal
                        // separator follows the phone's settings.
                        var isCreated = await webapi.CreateItemCounting(App.CountingPageViewModel.SelectedItemLocation?.Id, txtBarcode.Text, decimal.Parse(txtStockQuantity.Text));

                        // On success, clearing txtBarcode raises TextChanged with empty text,
                        // which queues a lookup that clears the item label and history grid. On
                        // failure both fields are kept so the user can retry.
                        Device.BeginInvokeOnMainThread(async () => 
                        {
                            if (isCreated)
                            {
                                txtBarcode.Text = "";
                                txtStockQuantity.Text = "";
                                DependencyService.Get<AlveNex.Interfaces.IMessage>().ShortAlert("Optælling oprettet");
                                App.CountingPageViewModel.SelectedItem = null;
                                txtBarcode.Focus();
                            }
                            else
                            {
                                await DisplayAlert("Fejl", "Opret optælling mislykkes", "Ok");
                            }
                            
                        });

                        // The finally block still runs after this return and queues the guard
                        // release behind the UI update.
                        return;
                    }
                    catch
                    {
                        Device.BeginInvokeOnMainThread(async () => await DisplayAlert("Fejl", "Der opstod en fejl", "Ok"));
                    }
                    finally
                    {
                        // Runs on every exit path, including the early returns for a missing
                        // location or item, so the guard is always released; it is queued after
                        // the UI update above.
                        Device.BeginInvokeOnMainThread(() => App.IsCreatingCounting = false);
                    }
                }
                else
                {
                    Device.BeginInvokeOnMainThread(async () => await DisplayAlert("Fejl", "Vent venligst...", "Ok"));
                }
            });
        }

        /// <summary>
        /// Every keystroke starts its own search task, and each task runs after the one before it,
        /// so the name and history of the final text are shown last.
        /// </summary>
        void TxtBarcode_TextChanged(object sender, TextChangedEventArgs e)
        {
            // ContinueWith with an async lambda yields a Task<Task>; Unwrap makes lookup complete
            // only when the whole async body, awaits included, has finished. Without it, the next
            // keystroke's search could start as soon as this one reached its first await.
            lookup = lookup.ContinueWith(async _ => 
            {
                List<ItemCounting> itemCountings = null;
                // Each continuation captures its own event args, so every task searches the text
                // from its own keystroke, not the current text of the field.
                var barcodeSearch = e.NewTextValue;

                try
                {

                    if (string.IsNullOrEmpty(barcodeSearch) == false)
                    {
                        App.CountingPageViewModel.SelectedItem = await webapi.ItemSearch(barcodeSearch);
                    }
                    else
                    {
                        // Empty text clears the item without calling the service.
                        App.CountingPageViewModel.SelectedItem = null;
                    }

                    
                }
                catch
                {
                    // Any lookup failure is treated like an unknown item, so non-empty text then
                    // shows "Ukendt vare".
                    App.CountingPageViewModel.SelectedItem = null;
                }

                Device.BeginInvokeOnMainThread(() =>
                {
                    if (App.CountingPageViewModel.SelectedItem != null)
                    {
                        lblItemName.Text = $"{App.CountingPageViewModel.SelectedItem.Name} - {App.CountingPageViewModel.SelectedItem.Sku}";
                    }
                    else
                    {
                        if (string.IsNullOrEmpty(barcodeSearch) == false)
                        {
                            lblItemName.Text = "Ukendt vare";
                        }
                        else
                        {
                            lblItemName.Text = "";
                        }
                        
                    }
                });

                // The grid is cleared on every lookup, including unknown or empty text. Because
                // the main-thread queue keeps this order, the clear runs before any rows queued
                // below are added.
                Device.BeginInvokeOnMainThread(() => 
                {
                    itemCountingsGrid.RowDefinitions.Clear();
                    itemCountingsGrid.Children.Clear();
                });
                

                if (App.CountingPageViewModel.SelectedItem != null)
                {
                    try
                    {
                        // A failure here is swallowed by the empty catch, leaving the grid cleared
                        // while the item name stays shown.
                        itemCountings = await webapi.GetItemCountings(App.CountingPageViewModel.SelectedItem.Sku);

                        // An empty history leaves the grid fully blank, with no header row.
                        if (itemCountings.Count > 0)
                        {
                            Device.BeginInvokeOnMainThread(() =>
                            {
                                //header
                                itemCountingsGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
                                itemCountingsGrid.Children.Add(new Label { Text = "Dato / Bruger", FontAttributes = FontAttributes.Bold }, 0, 0);
                                itemCountingsGrid.Children.Add(new Label { Text = "Placering / Antal", FontAttributes = FontAttributes.Bold }, 1, 0);

                                // Row 0 holds the header, and each counting takes two rows: date
                                // and location, then user and quantity. For example, three
                                // countings fill rows 1 to 6, giving seven row definitions in all.
                                int rownr = 1;

                                //rows

                                foreach (var itemCounting in itemCountings.OrderByDescending(m => m.Date))
                                {
                                    itemCountingsGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
                                    // Date is nullable; a missing date shows as empty text,
                                    // otherwise as day-month-year with a 24-hour time.
                                    itemCountingsGrid.Children.Add(new Label { Text = itemCounting.Date?.ToString("dd-MM-yyyy HH:mm:ss") ?? "" }, 0, rownr);
                                    itemCountingsGrid.Children.Add(new Label { Text = itemCounting.LocationDisplayText }, 1, rownr);
                                    rownr++;

                                    itemCountingsGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
                                    itemCountingsGrid.Children.Add(new Label { Text = itemCounting.UserDisplayText }, 0, rownr);
                                    itemCountingsGrid.Children.Add(new Label { Text = itemCounting.Quantity.ToString() }, 1, rownr);
                                    rownr++;


                                }
                            });
                            
                        }
                        
                    }
                    catch
                    {
                        
                    }
                }

            }).Unwrap();

        }

        void TxtBarcode_Completed(object sender, EventArgs e)
        {
            // Pressing Enter in the barcode field moves on to the quantity field.
            txtStockQuantity.Focus();
        }

        void PickerItemLocation_SelectedIndexChanged(object sender, EventArgs e)
        {
            // Choosing a location sends focus back to the barcode field for the next scan.
            txtBarcode.Focus();
        }
    }
}
