// Stand-in for the phone's app info, app data folder and key store (the Xamarin.Essentials package,
// whose netstandard build throws for them). AppInfo reads the running program's assembly version;
// the app data folder is ALVENEX_DATA; SecureStorage keeps its values in a file there, so a stored
// value outlives a restart.
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Threading.Tasks;
using Newtonsoft.Json;

namespace Xamarin.Essentials
{
    public static class AppInfo
    {
        private static Version Version
        {
            get { return (Assembly.GetEntryAssembly() ?? typeof(AppInfo).Assembly).GetName().Version; }
        }

        public static string VersionString
        {
            get { return Version.ToString(3); }
        }

        public static string BuildString
        {
            get { return Version.Revision.ToString(); }
        }
    }

    public static class FileSystem
    {
        /// <summary>
        /// ALVENEX_DATA, else a folder under the user's local application data.
        /// </summary>
        public static string AppDataDirectory
        {
            get
            {
                return Environment.GetEnvironmentVariable("ALVENEX_DATA")
                    ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "AlveNex");
            }
        }
    }

    public static class SecureStorage
    {
        private static readonly object _lock = new object();

        private static string FilePath
        {
            get { return Path.Combine(FileSystem.AppDataDirectory, "securestorage.json"); }
        }

        private static Dictionary<string, string> Read()
        {
            return File.Exists(FilePath)
                ? JsonConvert.DeserializeObject<Dictionary<string, string>>(File.ReadAllText(FilePath))
                : new Dictionary<string, string>();
        }

        private static void Write(Dictionary<string, string> values)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(FilePath));
            File.WriteAllText(FilePath, JsonConvert.SerializeObject(values));
        }

        public static Task<string> GetAsync(string key)
        {
            lock (_lock)
            {
                Read().TryGetValue(key, out var value);
                return Task.FromResult(value);
            }
        }

        public static Task SetAsync(string key, string value)
        {
            lock (_lock)
            {
                var values = Read();
                values[key] = value;
                Write(values);
                return Task.CompletedTask;
            }
        }

        public static bool Remove(string key)
        {
            lock (_lock)
            {
                var values = Read();
                var removed = values.Remove(key);
                Write(values);
                return removed;
            }
        }
    }
}
