/*
 * Holds the app-wide session and persisted login data as static members and sets up the first
 * page. The signed-in user and token live only in memory. The username is kept in
 * Application.Properties, and the password is kept in SecureStorage. LogOff clears the user, the
 * username and the password through the same property setters. Two view models are static, so one
 * instance of each is shared across the app.
 */
using System.Collections.Generic;
using AlveNex.Models;
using AlveNex.ViewModel;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;


namespace AlveNex
{
    public partial class App : Application
    {

        public static string JWT { get; set; }
        public static User User { get; set; }

        /// <summary>
        /// True exactly when User is non-null; JWT is not checked.
        /// </summary>
        public static bool IsUserLoggedIn
        {
            get
            {
                if (User != null)
                    return true;
                else
                    return false;
            }
        }

        /// <summary>
        /// Save Username to app properties
        /// </summary>
        public static string Username
        {
            get
            {
                if (Current.Properties.ContainsKey("Username"))
                    return Current.Properties["Username"].ToString();
                else
                    return null;
            }
            // A null or empty value removes the key rather than storing an empty string;
            // SavePropertiesAsync is not awaited, so the write may finish after the setter
            // returns.
            set
            {
                if (!string.IsNullOrEmpty(value))
                {
                    if (Current.Properties.ContainsKey("Username"))
                        Current.Properties["Username"] = value;
                    else
                        Current.Properties.Add("Username", value);
                }
                else
                {
                    if (Current.Properties.ContainsKey("Username"))
                        Current.Properties.Remove("Username");
                }
                Current.SavePropertiesAsync();
            }
        }

        /// <summary>
        /// Save Password to secure storage
        /// </summary>
        public static string Password
        {
            get
            {
                // A password still found in Properties is copied into SecureStorage, removed from
                // Properties and returned, so later reads come only from SecureStorage.
                if (Current.Properties.ContainsKey("Password"))
                {
                    var stored = Current.Properties["Password"].ToString();
                    Xamarin.Essentials.SecureStorage.SetAsync("Password", stored).GetAwaiter().GetResult();
                    Current.Properties.Remove("Password");
                    Current.SavePropertiesAsync();
                    return stored;
                }
                return Xamarin.Essentials.SecureStorage.GetAsync("Password").GetAwaiter().GetResult();
            }
            set
            {
                if (!string.IsNullOrEmpty(value))
                    Xamarin.Essentials.SecureStorage.SetAsync("Password", value).GetAwaiter().GetResult();
                else
                    Xamarin.Essentials.SecureStorage.Remove("Password");

                // Also drops any copy left in Properties, so only SecureStorage holds the password
                // afterwards.
                if (Current.Properties.ContainsKey("Password"))
                {
                    Current.Properties.Remove("Password");
                    Current.SavePropertiesAsync();
                }
            }
        }

        public static bool IsCreatingCounting { get; set; }

        /// <summary>
        /// Makes IsUserLoggedIn false and removes the stored username and password; JWT keeps its
        /// value.
        /// </summary>
        internal static void LogOff()
        {
            User = null;
            App.Username = null;
            App.Password = null;
        }

        /// <summary>
        /// Created once, when App's static fields are initialised, so their state stays the same
        /// across page navigation.
        /// </summary>
        public static CountingPageViewModel CountingPageViewModel = new CountingPageViewModel();
        public static CreateEditItemViewModel CreateEditItemViewModel = new CreateEditItemViewModel();

        public App()
        {
            InitializeComponent();

            // Wrapping the dashboard in a NavigationPage lets later pages be pushed onto a
            // navigation stack.
            MainPage = new NavigationPage(new DashboardPage()); // init first page

        }
        protected override void OnStart()
        {
            // Handle when your app starts
        }

        protected override void OnSleep()
        {
            // Handle when your app sleeps
        }

        protected override void OnResume()
        {
            // Handle when your app resumes
        }
    }
}
