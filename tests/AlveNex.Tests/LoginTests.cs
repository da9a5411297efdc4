/*
 * Covers signing in and out: a fresh start shows the login page over the dashboard, and stored
 * credentials let a restarted app sign in by itself. A failed sign-in leaves the stored
 * credentials alone, logging off clears them, and a rejected token is replaced by signing in
 * again. App.Username and App.Password hold the stored credentials and are read and set on the UI
 * thread.
 */
using System;
using Xamarin.Forms;
using Xunit;
using static AlveNex.Tests.Harness;

namespace AlveNex.Tests
{
    public class LoginTests
    {
        private static void SignInOnLoginPage(Application app, string username, string password)
        {
            WaitFor(() => Current(app) is LoginPage);
            OnUi(() =>
            {
                var page = Current(app);
                page.FindByName<Entry>("username").Text = username;
                page.FindByName<Entry>("password").Text = password;
                ButtonOf(page, "Login").SendClicked();
            });
        }

        [Fact]
        public void StartShowsLoginOverDashboardThenSignsInByItselfWithStoredCredentials()
        {
            var app = Start();
            WaitFor(() => Current(app) is LoginPage);
            // The dashboard is the navigation root, so the login page sits on top of it.
            Assert.IsType<DashboardPage>(OnUi(() => app.MainPage.Navigation.NavigationStack[0]));

            OnUi(() =>
            {
                App.Username = "anna";
                App.Password = "anna123";
            });
            // Restarting over the same data folder picks up the credentials just stored.
            app = Start(keepData: true);

            WaitFor(() => Current(app).Title == "Anna Jensen");
            // The login page is gone, leaving only the dashboard on the stack.
            Assert.Equal(1, OnUi(() => app.MainPage.Navigation.NavigationStack.Count));
            Assert.StartsWith("Version: ", OnUi(() => Current(app).FindByName<Label>("lblVersion").Text));
        }

        [Fact]
        public void SignInReturnsToDashboardAndStoresCredentials()
        {
            var app = Start();
            SignInOnLoginPage(app, "anna", "anna123");

            WaitFor(() => Current(app) is DashboardPage && Current(app).Title == "Anna Jensen");
            Assert.Equal("anna", App.User.Username);
            Assert.False(string.IsNullOrEmpty(App.JWT));
            Assert.Equal("anna", OnUi(() => App.Username));
            Assert.Equal("anna123", OnUi(() => App.Password));
        }

        [Theory]
        [InlineData("wrong", null, "Ugyldigt login")]
        [InlineData("anna123", "unapproved-device", "Enhed ikke godkendt i Quaviza")]
        public void FailedSignInAlertsAndKeepsTheStoredCredentials(string password, string deviceId, string message)
        {
            var app = Start();
            // Other credentials are stored first so the test can show the failed attempt does not
            // overwrite them.
            OnUi(() =>
            {
                App.Username = "bo";
                App.Password = "bo123";
            });
            // null keeps the default device id, so the wrong password is the only fault; the
            // second row keeps the right password and changes only the device.
            Environment.SetEnvironmentVariable("ALVENEX_DEVICE_ID", deviceId);

            SignInOnLoginPage(app, "anna", password);

            WaitForOutput("ALERT Fejl: " + message);
            Assert.IsType<LoginPage>(OnUi(() => Current(app)));
            Assert.Null(App.User);
            Assert.Equal("bo", OnUi(() => App.Username));
            Assert.Equal("bo123", OnUi(() => App.Password));
        }

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void LogOffForgetsTheUserAndShowsLogin(bool fromCountingPage)
        {
            var app = SignedIn();
            if (fromCountingPage)
            {
                Open<CountingPage>(app, "btnGotoItemCountningPage");
            }

            // Activates the first toolbar item as a tap would, on whichever page is shown.
            OnUi(() => ((IMenuItemController)Current(app).ToolbarItems[0]).Activate());

            WaitFor(() => Current(app) is LoginPage);
            Assert.Null(App.User);
            Assert.Null(OnUi(() => App.Username));
            Assert.Null(OnUi(() => App.Password));
        }

        [Fact]
        public void StaleTokenSignsInAgainWithStoredCredentials()
        {
            var app = SignedIn();
            // Set before any page uses it, so the counting page's location load starts with this
            // token.
            App.JWT = "stale";

            var page = Open<CountingPage>(app, "btnGotoItemCountningPage");

            WaitFor(() => page.FindByName<Picker>("pickerItemLocation").Items.Count == 5);
            // The locations still loaded and the token was replaced, so the page signed in again
            // with the stored credentials.
            Assert.NotEqual("stale", App.JWT);
        }
    }
}
