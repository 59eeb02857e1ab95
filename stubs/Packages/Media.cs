// Stand-in for the package Xam.Plugin.Media (not served): the camera is a device. By default there is
// none; a platform that has one sets CrossMedia.Current.
using System;
using System.IO;
using System.Threading.Tasks;
using Plugin.Media.Abstractions;

namespace Plugin.Media
{
    public static class CrossMedia
    {
        public static IMedia Current { get; set; } = new NoCamera();

        class NoCamera : IMedia
        {
            public bool IsCameraAvailable { get { return false; } }
            public bool IsTakePhotoSupported { get { return false; } }

            public Task<bool> Initialize()
            {
                return Task.FromResult(true);
            }

            public Task<MediaFile> TakePhotoAsync(StoreCameraMediaOptions options)
            {
                // Here a missing camera gives null without any UI, whereas the plugin throws
                // NotSupportedException when no camera is available.
                return Task.FromResult<MediaFile>(null);
            }
        }
    }
}

namespace Plugin.Media.Abstractions
{
    public interface IMedia
    {
        Task<bool> Initialize();
        bool IsCameraAvailable { get; }
        bool IsTakePhotoSupported { get; }
        Task<MediaFile> TakePhotoAsync(StoreCameraMediaOptions options);
    }

    public enum PhotoSize { Full, MaxWidthHeight }

    public class StoreCameraMediaOptions
    {
        public bool SaveToAlbum { get; set; }
        public PhotoSize PhotoSize { get; set; }
        public int? MaxWidthHeight { get; set; }
    }

    public class MediaFile
    {
        public string Path { get; }

        public MediaFile(string path)
        {
            Path = path;
        }

        public Stream GetStream()
        {
            return File.OpenRead(Path);
        }
    }
}
