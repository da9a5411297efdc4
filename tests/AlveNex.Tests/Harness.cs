using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using AlveNex.Host;
using AlveNex.ViewModel;
using AlveNex.WebApi;
using Plugin.DeviceInfo;
using Xamarin.Forms;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace AlveNex.Tests
{
    /// <summary>
    /// The app on the console host's platform, against the web-service stand-in started in-process.
    /// </summary>
    public static class Harness
    {
        private static readonly string _url;
        private static readonly StringBuilder _output = new StringBuilder();
        private static readonly TextWriter _writer = TextWriter.Synchronized(new StringWriter(_output));

        static Harness()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            _url = $"http://127.0.0.1:{((IPEndPoint)listener.LocalEndpoint).Port}";
            listener.Stop();
            CatalogService.Start(_url);
            Environment.SetEnvironmentVariable("QUAVIZA_API_HOST", _url);
            // Everything written to the console from here on lands in _output.
            Console.SetOut(_writer);
        }

        /// <summary>
        /// What the host printed since the app was started: alerts and toasts.
        /// </summary>
        public static string Output
        {
            get
            {
                // Locking the synchronized writer keeps this read, and the Clear in Start, from
                // overlapping a write through it.
                lock (_writer)
                {
                    return _output.ToString();
                }
            }
        }

        /// <summary>
        /// Starts a new App with the App statics reset, from a new data folder unless keepData.
        /// </summary>
        public static Application Start(bool keepData = false)
        {
            if (!keepData)
            {
                // A new folder per start hides credentials and data from earlier tests; keepData
                // reuses the folder so stored credentials survive a restart.
                Environment.SetEnvironmentVariable("ALVENEX_DATA", Path.Combine(Path.GetTempPath(), "alvenex-tests", Guid.NewGuid().ToString("N")));
            }
            // Each start returns the device id and camera photo to their defaults; tests that need
            // them set them after Start.
            Environment.SetEnvironmentVariable("ALVENEX_DEVICE_ID", null);
            Environment.SetEnvironmentVariable("ALVENEX_CAMERA_PHOTO", null);
            App.User = null;
            App.JWT = null;
            App.IsCreatingCounting = false;
            App.CountingPageViewModel = new CountingPageViewModel();
            App.CreateEditItemViewModel = new CreateEditItemViewModel();
            lock (_writer)
            {
                _output.Clear();
            }
            return ConsolePlatform.Start(() => new App());
        }

        /// <summary>
        /// An app started again over stored credentials, which signs in by itself.
        /// </summary>
        public static Application SignedIn(string username = "anna", string password = "anna123")
        {
            // The first app only stores the credentials; the second, over the same data folder,
            // finds them and signs in without the login page.
            Start();
            OnUi(() =>
            {
                App.Username = username;
                App.Password = password;
            });
            var app = Start(keepData: true);
            // Waiting for App.User as well ensures sign-in has finished, not only that the
            // dashboard is on top.
            WaitFor(() => Current(app) is DashboardPage && App.User != null);
            return app;
        }

        public static TPage Open<TPage>(Application app, string dashboardButton) where TPage : Page
        {
            // The page before the click is kept so the wait below requires a new page, not just
            // any page of the right type.
            var dashboard = OnUi(() => Current(app));
            OnUi(() => dashboard.FindByName<Button>(dashboardButton).SendClicked());
            WaitFor(() => Current(app) != dashboard && Current(app) is TPage);
            return (TPage)OnUi(() => Current(app));
        }

        public static Page Current(Application app)
        {
            // Throws InvalidCastException if MainPage is not a NavigationPage.
            return ((NavigationPage)app.MainPage).CurrentPage;
        }

        public static T OnUi<T>(Func<T> func)
        {
            // Blocks the test thread until the main thread has run the call; an exception from it
            // surfaces wrapped in an AggregateException.
            return Device.InvokeOnMainThreadAsync(func).Result;
        }

        public static void OnUi(Action action)
        {
            Device.InvokeOnMainThreadAsync(action).Wait();
        }

        /// <summary>
        /// Polls the condition on the UI thread until it holds, for 15 seconds at the most.
        /// </summary>
        public static void WaitFor(Func<bool> condition)
        {
            var until = DateTime.Now.AddSeconds(15);
            while (!OnUi(condition))
            {
                if (DateTime.Now > until)
                {
                    // The message carries the host's output, so a missing alert or toast shows
                    // what was printed instead.
                    throw new TimeoutException("waited 15 s; the host printed: " + Output);
                }
                Thread.Sleep(50);
            }
        }

        public static void WaitForOutput(string line)
        {
            WaitFor(() => Output.Contains(line));
        }

        public static Button ButtonOf(Page page, string text)
        {
            // First throws when no button has that text.
            return Program.Descendants(page).OfType<Button>().First(b => b.Text == text);
        }

        public static void TapCamera(Page page)
        {
            OnUi(() =>
            {
                // Takes the first image with any gesture recognizer and casts its first recognizer
                // to a tap recognizer.
                var image = Program.Descendants(page).OfType<Image>().First(i => i.GestureRecognizers.Count > 0);
                ((TapGestureRecognizer)image.GestureRecognizers[0]).SendTapped(image);
            });
        }

        /// <summary>
        /// Asks the web-service stand-in itself, as a signed-in user: GET path, or POST body to it.
        /// </summary>
        public static T Api<T>(string path, object body = null)
        {
            using (var client = new HttpClient { BaseAddress = new Uri(_url) })
            {
                // Each call signs in again with the fixed test account and device id and sends the
                // returned token as a bearer header.
                var login = new { Username = "anna", Password = "anna123", UniqueDeviceId = StandInDevice.FixedId };
                var token = client.PostAsJsonAsync("v1/account/login", login).Result.Content.ReadFromJsonAsync<string>().Result;
                client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", token);
                // A null body means GET, otherwise the body is posted as JSON; either response is
                // read as JSON into T.
                var response = body == null ? client.GetAsync(path).Result : client.PostAsJsonAsync(path, body).Result;
                return response.Content.ReadFromJsonAsync<T>().Result;
            }
        }
    }
}
