// Part of the phone platform stand-in: the phone's camera, a device. A photo the app asks for is taken
// when the user hands the camera a picture file ("photo FILE"); back cancels it.
using System.IO;
using System.Threading.Tasks;
using Plugin.Media.Abstractions;

namespace Headless
{
    public class Camera : IMedia
    {
        TaskCompletionSource<MediaFile> pending;
        // A phone without a camera says so.
        public bool Present { get; set; } = true;
        public bool Waiting { get { return pending != null; } }
        public bool IsCameraAvailable { get { return Present; } }
        public bool IsTakePhotoSupported { get { return Present; } }

        public Task<bool> Initialize()
        {
            return Task.FromResult(true);
        }

        public Task<MediaFile> TakePhotoAsync(StoreCameraMediaOptions options)
        {
            pending = new TaskCompletionSource<MediaFile>();
            return pending.Task;
        }

        // The photo is stored as a new file, as a camera does, and handed to the app.
        public void Take(string file)
        {
            var photo = Path.Combine(Path.GetTempPath(), "foto-" + Path.GetRandomFileName() + Path.GetExtension(file));
            File.Copy(file, photo);
            Hand(new MediaFile(photo));
        }

        public void Cancel()
        {
            Hand(null);
        }

        void Hand(MediaFile photo)
        {
            var done = pending;
            pending = null;
            done.SetResult(photo);
        }
    }
}
