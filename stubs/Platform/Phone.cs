// Stand-in for the phone platform (Android or iOS), which is not here: it plays the platform headless
// on .NET. It serves Xamarin.Forms' platform services, runs one main thread (a loop for
// BeginInvokeOnMainThread, StartTimer and animation ticks, with a SynchronizationContext so awaits come
// back to it), shows pages as a phone does (IsPlatformEnabled, Appearing and Disappearing), shows alerts
// and action sheets, and draws the page on screen as numbered text lines (Screen.cs) that take input
// by number (Input.cs).
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net.Http;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Xamarin.Forms;
using Xamarin.Forms.Internals;

namespace Headless
{
    public partial class Phone : IPlatformServices
    {
        public static readonly Size ScreenSize = new Size(360, 640);
        static readonly HttpClient http = new HttpClient();

        readonly BlockingCollection<Action> work = new BlockingCollection<Action>();
        readonly List<(DateTime due, TimeSpan interval, Func<bool> callback)> timers = new List<(DateTime, TimeSpan, Func<bool>)>();
        Thread main;
        Page shown;
        Page laidOut;
        bool quit;

        // The open alerts and action sheets, the newest last.
        public readonly List<object> Dialogs = new List<object>();
        // What the platform did outside the app (a browser opened, a call), shown once on the next screen.
        public readonly List<string> Notices = new List<string>();
        // Exceptions that reached the main loop.
        public readonly List<Exception> Errors = new List<Exception>();
        public readonly Camera Camera = new Camera();
        public Application App { get; private set; }
        public DateTime LastWork { get; private set; } = DateTime.Now;
        public bool HasQuit { get { return quit; } }

        public Phone()
        {
            var german = CultureInfo.GetCultureInfo("de-DE");
            CultureInfo.DefaultThreadCurrentCulture = german;
            CultureInfo.DefaultThreadCurrentUICulture = german;
            Device.PlatformServices = this;
            Device.Info = new Info();
            Plugin.Media.CrossMedia.Current = Camera;
            DependencyService.Register<ISystemResourcesProvider, Resources>();
            MessagingCenter.Subscribe<Page, AlertArguments>(this, Page.AlertSignalName, (page, args) => Dialogs.Add(args));
            MessagingCenter.Subscribe<Page, ActionSheetArguments>(this, Page.ActionSheetSignalName, (page, args) => Dialogs.Add(args));
            Boot();
        }

        void Boot()
        {
            quit = false;
            main = new Thread(Loop) { IsBackground = true, Name = "main" };
            main.Start();
        }

        // Hands the app to the platform, as a phone's launcher does: it starts and its MainPage shows;
        // after the app quit, the phone starts anew.
        public void Load(Func<Application> create)
        {
            if (quit) Boot();
            Invoke(() =>
            {
                shown = null;
                Dialogs.Clear();
                App = create();
                App.SendStart();
            });
        }

        public void ShowAlert(string title, string message)
        {
            Invoke(() => Dialogs.Add(new AlertArguments(title, message, "OK", null)));
        }

        public void Notice(string text)
        {
            Invoke(() => Notices.Add(text));
        }

        void Loop()
        {
            SynchronizationContext.SetSynchronizationContext(new LoopContext(this));
            while (!quit)
            {
                var now = DateTime.Now;
                (DateTime due, TimeSpan interval, Func<bool> callback) timer = default;
                lock (timers)
                {
                    timers.Sort((a, b) => a.due.CompareTo(b.due));
                    if (timers.Count > 0 && timers[0].due <= now)
                    {
                        timer = timers[0];
                        timers.RemoveAt(0);
                    }
                }
                if (timer.callback != null)
                {
                    Run(() =>
                    {
                        if (timer.callback()) lock (timers) timers.Add((DateTime.Now + timer.interval, timer.interval, timer.callback));
                    });
                    continue;
                }
                if (work.TryTake(out var action, 10))
                {
                    Run(action);
                    LastWork = DateTime.Now;
                }
            }
        }

        void Run(Action action)
        {
            try
            {
                action();
            }
            catch (Exception e)
            {
                Errors.Add(e);
                Console.Error.WriteLine("Fehler im Haupt-Thread: " + e);
            }
            try
            {
                ShowPages();
            }
            catch (Exception e)
            {
                Errors.Add(e);
                Console.Error.WriteLine("Fehler beim Zeigen: " + e);
            }
        }

        // The pages on screen, from MainPage down to the page the user sees.
        public List<Page> ShownPages()
        {
            var pages = new List<Page>();
            var page = App?.MainPage;
            while (page != null)
            {
                pages.Add(page);
                if (page is FlyoutPage flyout) page = flyout.IsPresented ? flyout.Flyout : flyout.Detail;
                else if (page is NavigationPage nav) page = nav.CurrentPage;
                else if (page is TabbedPage tabs) page = tabs.CurrentPage;
                else if (page is CarouselPage carousel) page = carousel.CurrentPage;
                else page = null;
            }
            return pages;
        }

        // As a phone does: the pages on screen are platform-enabled, and the page the user sees
        // appears while the one before disappears, again until the page on screen is the one that
        // appeared (a page may open another while it appears).
        void ShowPages()
        {
            var pages = ShownPages();
            if (pages.Count == 0) return;
            foreach (var p in pages) p.IsPlatformEnabled = true;
            if (laidOut != pages[0])
            {
                laidOut = pages[0];
                laidOut.Layout(new Rectangle(0, 0, ScreenSize.Width, ScreenSize.Height));
            }
            var leaf = pages[pages.Count - 1];
            if (leaf == shown) return;
            var old = shown;
            shown = leaf;
            old?.SendDisappearing();
            leaf.SendAppearing();
            ShowPages();
        }

        // Runs the action on the main thread and waits for it.
        public void Invoke(Action action)
        {
            Invoke<object>(() =>
            {
                action();
                return null;
            });
        }

        public T Invoke<T>(Func<T> func)
        {
            if (Thread.CurrentThread == main) return func();
            var done = new TaskCompletionSource<T>();
            work.Add(() =>
            {
                try
                {
                    done.SetResult(func());
                }
                catch (Exception e)
                {
                    done.SetException(e);
                }
            });
            return done.Task.GetAwaiter().GetResult();
        }

        // Waits until the app has had nothing to do for the given time (timers aside).
        public void WaitQuiet(int milliseconds = 400, int maxMilliseconds = 10000)
        {
            var end = DateTime.Now.AddMilliseconds(maxMilliseconds);
            Thread.Sleep(50);
            while (DateTime.Now < end && (work.Count > 0 || (DateTime.Now - LastWork).TotalMilliseconds < milliseconds)) Thread.Sleep(20);
        }

        class LoopContext : SynchronizationContext
        {
            readonly Phone phone;

            public LoopContext(Phone phone)
            {
                this.phone = phone;
            }

            public override void Post(SendOrPostCallback d, object state)
            {
                phone.work.Add(() => d(state));
            }

            public override void Send(SendOrPostCallback d, object state)
            {
                phone.Invoke(() => d(state));
            }
        }

        class Info : DeviceInfo
        {
            public override Size PixelScreenSize { get { return new Size(ScreenSize.Width * 3, ScreenSize.Height * 3); } }
            public override Size ScaledScreenSize { get { return ScreenSize; } }
            public override double ScalingFactor { get { return 3; } }
        }

        class Resources : ISystemResourcesProvider
        {
            public IResourceDictionary GetSystemResources()
            {
                return new ResourceDictionary();
            }
        }

        class LoopTicker : Ticker
        {
            bool running;

            protected override void EnableTimer()
            {
                running = true;
                Device.StartTimer(TimeSpan.FromMilliseconds(16), () =>
                {
                    if (running) SendSignals(-1);
                    return running;
                });
            }

            protected override void DisableTimer()
            {
                running = false;
            }
        }

        // IPlatformServices
        public bool IsInvokeRequired { get { return Thread.CurrentThread != main; } }
        public string RuntimePlatform { get { return "Headless"; } }
        public OSAppTheme RequestedTheme { get { return OSAppTheme.Light; } }

        public void BeginInvokeOnMainThread(Action action)
        {
            work.Add(action);
        }

        public void StartTimer(TimeSpan interval, Func<bool> callback)
        {
            lock (timers) timers.Add((DateTime.Now + interval, interval, callback));
        }

        public Ticker CreateTicker()
        {
            return new LoopTicker();
        }

        public Assembly[] GetAssemblies()
        {
            return AppDomain.CurrentDomain.GetAssemblies();
        }

        public string GetHash(string input)
        {
            return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(input)));
        }

        public string GetMD5Hash(string input)
        {
            return Convert.ToHexString(MD5.HashData(Encoding.UTF8.GetBytes(input)));
        }

        public double GetNamedSize(NamedSize size, Type targetElementType, bool useOldSizes)
        {
            switch (size)
            {
                case NamedSize.Micro: return 10;
                case NamedSize.Small: case NamedSize.Caption: return 12;
                case NamedSize.Medium: return 16;
                case NamedSize.Large: case NamedSize.Subtitle: return 20;
                case NamedSize.Header: case NamedSize.Title: return 24;
                default: return 14;
            }
        }

        public Color GetNamedColor(string name)
        {
            return Color.Default;
        }

        public async Task<Stream> GetStreamAsync(Uri uri, CancellationToken cancellationToken)
        {
            return await http.GetStreamAsync(uri, cancellationToken);
        }

        public IIsolatedStorageFile GetUserStoreForApplication()
        {
            throw new NotSupportedException("Der Headless-Stand-in hat keinen isolierten Speicher.");
        }

        public void OpenUriAction(Uri uri)
        {
            Notices.Add("Browser öffnet: " + uri);
        }

        public void QuitApplication()
        {
            quit = true;
        }

        // Text takes about 7 units a character and 20 a line.
        public SizeRequest GetNativeSize(VisualElement view, double widthConstraint, double heightConstraint)
        {
            var width = double.IsInfinity(widthConstraint) ? ScreenSize.Width : widthConstraint;
            return new SizeRequest(new Size(width, 20));
        }
    }
}
