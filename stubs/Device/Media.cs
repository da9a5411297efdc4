// Stand-in for the Plugin.Media package (Xam.Plugin.Media), which no registry here serves: the
// phone's camera. It takes the image file named by ALVENEX_CAMERA_PHOTO; with none set the device
// has no camera.
using System;
using System.IO;
using System.Threading.Tasks;
using Plugin.Media.Abstractions;

namespace Plugin.Media
{
    public static class CrossMedia
    {
        public static StandInCamera Current { get; } = new StandInCamera();
    }

    public class StandInCamera
    {
        private static string PhotoPath
        {
            get { return Environment.GetEnvironmentVariable("ALVENEX_CAMERA_PHOTO"); }
        }

        public bool IsCameraAvailable
        {
            get { return !string.IsNullOrEmpty(PhotoPath); }
        }

        public bool IsTakePhotoSupported
        {
            get { return IsCameraAvailable; }
        }

        public Task<bool> Initialize()
        {
            return Task.FromResult(true);
        }

        /// <summary>
        /// The options are ignored in this stub: AlbumPath is the ALVENEX_CAMERA_PHOTO file itself,
        /// while the plugin saves the taken photo under the options' Directory.
        /// </summary>
        public Task<MediaFile> TakePhotoAsync(StoreCameraMediaOptions options)
        {
            return Task.FromResult(new MediaFile(Path.GetFullPath(PhotoPath)));
        }
    }
}

namespace Plugin.Media.Abstractions
{
    public class StoreCameraMediaOptions
    {
        public bool SaveToAlbum { get; set; }
        public string Directory { get; set; }
    }

    public class MediaFile : IDisposable
    {
        public MediaFile(string albumPath)
        {
            AlbumPath = albumPath;
        }

        public string AlbumPath { get; }

        public Stream GetStream()
        {
            return File.OpenRead(AlbumPath);
        }

        public void Dispose()
        {
        }
    }
}
