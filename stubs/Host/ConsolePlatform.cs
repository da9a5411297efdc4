// Stand-in for the phone's Xamarin.Forms platform, which can't be had here. It does the platform's
// part and no more: a UI thread that runs the main-thread queue, timers, named font sizes, system
// resources, Application.Properties kept in a file in ALVENEX_DATA, the app's isolated store (where
// UriImageSource keeps its image cache) in the same folder, alerts printed as
// "ALERT title: message" and answered with their first button (an alert raised off the UI thread
// throws, as a phone's dialog does), toasts printed as "TOAST message", and Appearing and
// Disappearing sent as pages are pushed and popped.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using AlveNex.Interfaces;
using Xamarin.Forms;
using Xamarin.Forms.Internals;

namespace AlveNex.Host
{
    public static class ConsolePlatform
    {
        private static readonly BlockingCollection<Action> _queue = new BlockingCollection<Action>();
        private static Thread _uiThread;

        /// <summary>
        /// Sets up the platform once, then creates the app with createApp on the UI thread, starts it
        /// and shows its main page.
        /// </summary>
        public static Application Start(Func<Application> createApp)
        {
            if (_uiThread == null)
            {
                _uiThread = new Thread(RunQueue) { IsBackground = true, Name = "UI" };
                _uiThread.Start();
                Device.PlatformServices = new PlatformServices();
                DependencyService.Register<ISystemResourcesProvider, SystemResources>();
                DependencyService.Register<IDeserializer, PropertiesFile>();
                DependencyService.Register<IMessage, Toast>();
                MessagingCenter.Subscribe<Page, AlertArguments>(_queue, Page.AlertSignalName, (page, alert) =>
                {
                    if (Device.IsInvokeRequired)
                    {
                        throw new InvalidOperationException("An alert can only be shown from the UI thread");
                    }
                    Console.WriteLine($"ALERT {alert.Title}: {alert.Message}");
                    // Answers at once, as if the first button were tapped: true when the alert has
                    // an accept button, where a phone waits for the user's choice.
                    alert.SetResult(alert.Accept != null);
                });
            }
            return Device.InvokeOnMainThreadAsync(() =>
            {
                var app = createApp();
                var navigation = (NavigationPage)app.MainPage;
                navigation.Pushed += (sender, e) =>
                {
                    var stack = navigation.Navigation.NavigationStack;
                    var covered = stack[stack.Count - 2];
                    Device.BeginInvokeOnMainThread(() =>
                    {
                        covered.SendDisappearing();
                        Show(e.Page);
                    });
                };
                navigation.Popped += (sender, e) => Device.BeginInvokeOnMainThread(() =>
                {
                    e.Page.SendDisappearing();
                    navigation.CurrentPage.SendAppearing();
                });
                app.SendStart();
                Show(navigation);
                return app;
            }).Result;
        }

        private static void Show(Page page)
        {
            page.IsPlatformEnabled = true;
            if (page is NavigationPage navigation)
            {
                navigation.CurrentPage.IsPlatformEnabled = true;
            }
            page.SendAppearing();
        }

        private static void RunQueue()
        {
            SynchronizationContext.SetSynchronizationContext(new UiContext());
            foreach (var action in _queue.GetConsumingEnumerable())
            {
                try
                {
                    action();
                }
                catch (Exception ex)
                {
                    Console.WriteLine("ERROR " + ex);
                }
            }
        }

        private class UiContext : SynchronizationContext
        {
            public override void Post(SendOrPostCallback d, object state)
            {
                _queue.Add(() => d(state));
            }
        }

        private class PlatformServices : IPlatformServices
        {
            public bool IsInvokeRequired
            {
                get { return Thread.CurrentThread != _uiThread; }
            }

            public string RuntimePlatform
            {
                get { return Device.Android; }
            }

            public OSAppTheme RequestedTheme
            {
                get { return OSAppTheme.Unspecified; }
            }

            public void BeginInvokeOnMainThread(Action action)
            {
                _queue.Add(action);
            }

            public void StartTimer(TimeSpan interval, Func<bool> callback)
            {
                Timer timer = null;
                timer = new Timer(_ => BeginInvokeOnMainThread(() =>
                {
                    if (!callback())
                    {
                        timer.Dispose();
                    }
                }), null, interval, interval);
            }

            public Assembly[] GetAssemblies()
            {
                return AppDomain.CurrentDomain.GetAssemblies();
            }

            public double GetNamedSize(NamedSize size, Type targetElementType, bool useOldSizes)
            {
                // Fixed sizes here, ignoring targetElementType and useOldSizes, which the Android
                // platform's sizes depend on.
                switch (size)
                {
                    case NamedSize.Micro: return 10;
                    case NamedSize.Small: return 12;
                    case NamedSize.Medium: return 16;
                    case NamedSize.Large: return 20;
                    default: return 14;
                }
            }

            public SizeRequest GetNativeSize(VisualElement view, double widthConstraint, double heightConstraint)
            {
                // Every view measures as zero in this stub, where a platform measures the native
                // control, so a view sized to its content gets no width or height from it.
                return new SizeRequest(Size.Zero);
            }

            /// <summary>
            /// These throw in this stub, where a platform supplies a ticker for animations, hashes,
            /// named colors, downloads, opening a link and quitting the app.
            /// </summary>
            public Ticker CreateTicker() => throw new NotSupportedException();
            public string GetHash(string input) => throw new NotSupportedException();
            public string GetMD5Hash(string input) => throw new NotSupportedException();
            public Color GetNamedColor(string name) => throw new NotSupportedException();
            public Task<Stream> GetStreamAsync(Uri uri, CancellationToken cancellationToken) => throw new NotSupportedException();
            public IIsolatedStorageFile GetUserStoreForApplication() => new AppDataStore();
            public void OpenUriAction(Uri uri) => throw new NotSupportedException();
            public void QuitApplication() => throw new NotSupportedException();
        }

        private class SystemResources : ISystemResourcesProvider
        {
            public IResourceDictionary GetSystemResources()
            {
                // An empty dictionary here, so the Device.Styles keys that a platform's system
                // resources fill are not found.
                return new ResourceDictionary();
            }
        }

        /// <summary>
        /// Application.Properties, kept as JSON in a file in the app data folder (ALVENEX_DATA).
        /// </summary>
        private class PropertiesFile : IDeserializer
        {
            private static readonly object _lock = new object();

            private static string FilePath
            {
                get { return Path.Combine(Xamarin.Essentials.FileSystem.AppDataDirectory, "properties.json"); }
            }

            public Task<IDictionary<string, object>> DeserializePropertiesAsync()
            {
                lock (_lock)
                {
                    var values = File.Exists(FilePath)
                        ? JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(FilePath))
                        : new Dictionary<string, string>();
                    return Task.FromResult<IDictionary<string, object>>(values.ToDictionary(v => v.Key, v => (object)v.Value));
                }
            }

            public Task SerializePropertiesAsync(IDictionary<string, object> properties)
            {
                lock (_lock)
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(FilePath));
                    // Each value is saved as its ToString text and read back as a string, so a
                    // number or bool put in Properties comes back as a string, unlike
                    // Xamarin.Forms, which keeps the value's type.
                    File.WriteAllText(FilePath, JsonSerializer.Serialize(properties.ToDictionary(p => p.Key, p => p.Value?.ToString())));
                    return Task.CompletedTask;
                }
            }
        }

        /// <summary>
        /// The app's isolated store: paths within the app data folder (ALVENEX_DATA).
        /// </summary>
        private class AppDataStore : IIsolatedStorageFile
        {
            private static string FullPath(string path)
            {
                return Path.Combine(Xamarin.Essentials.FileSystem.AppDataDirectory, path);
            }

            public Task CreateDirectoryAsync(string path)
            {
                Directory.CreateDirectory(FullPath(path));
                return Task.CompletedTask;
            }

            public Task<bool> GetDirectoryExistsAsync(string path) => Task.FromResult(Directory.Exists(FullPath(path)));
            public Task<bool> GetFileExistsAsync(string path) => Task.FromResult(File.Exists(FullPath(path)));
            public Task<DateTimeOffset> GetLastWriteTimeAsync(string path) => Task.FromResult(new DateTimeOffset(File.GetLastWriteTimeUtc(FullPath(path))));
            public Task<Stream> OpenFileAsync(string path, FileMode mode, FileAccess access) => OpenFileAsync(path, mode, access, FileShare.None);
            public Task<Stream> OpenFileAsync(string path, FileMode mode, FileAccess access, FileShare share) => Task.FromResult<Stream>(new FileStream(FullPath(path), mode, access, share));
        }

        private class Toast : IMessage
        {
            public void LongAlert(string message)
            {
                Console.WriteLine("TOAST " + message);
            }

            public void ShortAlert(string message)
            {
                Console.WriteLine("TOAST " + message);
            }
        }
    }
}
