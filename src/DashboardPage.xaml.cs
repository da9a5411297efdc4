/*
 * Serves as the app's landing screen. Each time it appears, it checks the login state. If the
 * stored credentials are missing or rejected, it pushes a login page with its navigation bar
 * hidden on top of itself. It then shows the user's name as the title and the version and build
 * numbers. Its buttons push the item editing or counting pages, or log off and push the login page
 * again.
 */
using AlveNex.BusinessLogic;
using Plugin.Media.Abstractions;
using System;
using Xamarin.Essentials;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace AlveNex
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class DashboardPage : ContentPage
    {
        public DashboardPage()
        {
            InitializeComponent();
        }

        protected override async void OnAppearing()
        {
            try
            {
                if (!App.IsUserLoggedIn)
                {
                    // Blank stored credentials skip ValidateLogin and count as a failed login, so
                    // the login page is pushed straight away.
                    var result = string.IsNullOrEmpty(App.Username) || string.IsNullOrEmpty(App.Password)
                        ? new Models.LoginResult { IsSucceed = false } : await LoginManager.Instance.ValidateLogin(App.Username, App.Password);

                    if (result.IsSucceed == false)
                    {
                        var loginPage = new LoginPage();
                        NavigationPage.SetHasNavigationBar(loginPage, false);
                        await Navigation.PushAsync(loginPage);
                    }
                }

                if (App.User != null)
                {
                    Title = App.User.Name;
                }

                // With version 1.2 and build 7 the label reads "Version: 1.2.7".
                lblVersion.Text = "Version: " + AppInfo.VersionString + "." + AppInfo.BuildString;
            }
            catch (Exception ex)
            {
                // OnAppearing is async void, so failures are shown here in an alert rather than
                // escaping.
                await DisplayAlert("Fejl", ex.Message, "Ok");
            }
        }

        private void BtnGotoCreateEditItemPage_Clicked(object sender, EventArgs e)
        {
            Navigation.PushAsync(new CreateEditItemPage());
        }

        private void BtnGotoItemCountningPage_Clicked(object sender, EventArgs e)
        {
            Navigation.PushAsync(new CountingPage());
        }

        private void LogOff_Clicked(object sender, EventArgs e)
        {
            App.LogOff();
            var loginPage = new LoginPage();
            NavigationPage.SetHasNavigationBar(loginPage, false);
            Navigation.PushAsync(loginPage);
        }
    }
}
