/*
 * Collects a username and password and shows the device id. On a successful ValidateLogin it pops
 * itself, so the page beneath it, such as the dashboard, appears again and rechecks the login.
 */
using AlveNex.BusinessLogic;
using Plugin.DeviceInfo;
using System;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace AlveNex
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class LoginPage : ContentPage
    {
        public LoginPage()
        {
            InitializeComponent();

            lblDeviceId.Text = "Enhedsid: " + CrossDeviceInfo.Current.Id;
        }

        private async void LoginButton_Clicked(object sender, EventArgs e)
        {
            try
            {
                var result = await LoginManager.Instance.ValidateLogin(username.Text, password.Text);
                // A rejected login keeps the page open and shows the result's error message; any
                // exception gets a generic alert instead.
                if (result.IsSucceed == true)
                {
                    await Navigation.PopAsync(true);
                }
                else
                {
                    await DisplayAlert("Fejl", result.ErrorMessage, "Ok");
                }
            }
            catch
            {
                await DisplayAlert("Fejl", "Der opstod en fejl", "Ok");
            }
        }
    }
}
