/*
 * Gathers the app's shared plumbing: webservice calls, downloads, files in the data folder, the
 * page registry and small helpers. Every webservice request goes through GetUri, which adds the
 * query and the login token to the server's Url, and through the one shared HttpClient. The
 * asynchronous calls run on a pool thread. They always hand their outcome back on the main thread,
 * so callbacks can touch views. GetPage finds nothing until SetPages has run, which MainPage does
 * when a layout arrives.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Xamarin.Forms;

namespace TelroRel
{
    public static class Common
    {
        /// <summary>
        /// One client serves every request, from any thread.
        /// </summary>
        static readonly HttpClient http = new HttpClient();
        static Dictionary<string, PageItem> pages = new Dictionary<string, PageItem>();

        public static string Url { get { return Config.Url; } }
        // The app's data folder: token, settings and the stored copies of replies.
        public static string ConfigPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.Create), "TelroRel");
        public static bool iOS { get { return Device.RuntimePlatform == Device.iOS; } }
        // The device's position as "lat,lon", or null while there is none.
        public static string geopos;

        /// <summary>
        /// Replaces the whole registry. If two pages share a name, the later one wins.
        /// </summary>
        public static void SetPages(List<PageItem> list)
        {
            pages = new Dictionary<string, PageItem>();
            foreach (var p in list) pages[p.name] = p;
        }

        public static PageItem GetPage(string name)
        {
            // Gives null for a null or unknown name, never an exception.
            return name != null && pages.ContainsKey(name) ? pages[name] : null;
        }

        public static Uri GetUri(string query)
        {
            // Only what a URL can't hold is escaped, so "&" and "=" of a webservice stay parameters.
            query = Regex.Replace(query, "[^A-Za-z0-9&=%:,;/._~!*'()+-]+", m => Uri.EscapeDataString(m.Value));
            // Example: "action=list&q=a b" becomes Url + "?action=list&q=a%20b&token=…". The token
            // is always sent, empty while there is none, and is escaped as one value.
            return new Uri(Url + "?" + query + "&token=" + Uri.EscapeDataString(App.token ?? ""));
        }

        public static void CallWebservice(string ws, Action<string> ok, Action<string> err)
        {
            CallWebservice(ws, null, ok, err, false, false);
        }

        // store: the reply is kept as the file named ws (read back by Read(ws) when offline).
        public static void CallWebservice(string ws, Action<string> ok, Action<string> err, bool store)
        {
            CallWebservice(ws, null, ok, err, store, false);
        }

        // dropOnSwitch: the reply is dropped when the layout was switched meanwhile (App.cts).
        public static void CallWebservice(string ws, Action<string> ok, Action<string> err, bool store, bool dropOnSwitch)
        {
            CallWebservice(ws, null, ok, err, store, dropOnSwitch);
        }

        public static void CallWebservice(string ws, string post, Action<string> ok, Action<string> err)
        {
            CallWebservice(ws, post, ok, err, false, false);
        }

        static void CallWebservice(string ws, string post, Action<string> ok, Action<string> err, bool store, bool dropOnSwitch)
        {
            // Only the App.cts current at the time of the call counts: cancelling it aborts the
            // request, and the check on the main thread then skips both callbacks.
            var cancel = dropOnSwitch ? App.cts.Token : CancellationToken.None;
            var uri = GetUri("action=" + ws);
            Task.Run(async () =>
            {
                string result = null, error = null;
                try
                {
                    // With no post text the request is a GET; otherwise the text is sent as a
                    // UTF-8 JSON body.
                    var response = post == null ? await http.GetAsync(uri, cancel)
                        : await http.PostAsync(uri, new StringContent(post, Encoding.UTF8, "application/json"), cancel);
                    // A status outside 2xx throws here, so it reaches err as a message and is
                    // never stored.
                    result = await response.EnsureSuccessStatusCode().Content.ReadAsStringAsync();
                    // The copy is written on the pool thread, before ok runs.
                    if (store) Write(ws, result);
                }
                catch (Exception e)
                {
                    error = e.Message;
                }
                // Exactly one of ok and err runs on the main thread, unless the reply was dropped;
                // either callback may be null.
                Device.BeginInvokeOnMainThread(() =>
                {
                    if (dropOnSwitch && cancel.IsCancellationRequested) return;
                    if (error == null) ok?.Invoke(result); else err?.Invoke(error);
                });
            });
        }

        public static string CallWebserviceSync(string ws)
        {
            var uri = GetUri("action=" + ws);
            // Blocks the caller until the reply arrives and throws failures to it, a non-success
            // status included. Task.Run keeps the awaited request off the caller's synchronisation
            // context.
            return Task.Run(() => http.GetStringAsync(uri)).GetAwaiter().GetResult();
        }

        public static void Download(string url, string file)
        {
            // Uses url exactly as given, with no token added, and overwrites the file; errors are
            // thrown to the caller.
            var data = Task.Run(() => http.GetByteArrayAsync(url)).GetAwaiter().GetResult();
            File.WriteAllBytes(file, data);
        }

        public static void DownloadFile(Uri uri, string file, Action ok, Action err)
        {
            Task.Run(async () =>
            {
                bool done = false;
                try
                {
                    var response = await http.GetAsync(uri);
                    File.WriteAllBytes(file, await response.EnsureSuccessStatusCode().Content.ReadAsByteArrayAsync());
                    done = true;
                }
                catch (Exception)
                {
                }
                // Any failure, such as a bad status or an unwritable file, runs err instead of ok.
                Device.BeginInvokeOnMainThread(done ? ok : err);
            });
        }

        public static string Read(string name)
        {
            var f = Path.Combine(ConfigPath, name);
            // A missing file reads as "", so callers can't tell it apart from an empty file.
            return File.Exists(f) ? File.ReadAllText(f) : "";
        }

        public static void Write(string name, string text)
        {
            var f = Path.Combine(ConfigPath, name);
            // name may contain subfolders; they are created first.
            Directory.CreateDirectory(Path.GetDirectoryName(f));
            File.WriteAllText(f, text);
        }

        public static bool Exists(string name)
        {
            return File.Exists(Path.Combine(ConfigPath, name));
        }

        // Returns the part of s before sep and leaves s the part after it; without sep all of s.
        public static string Parse(ref string s, string sep)
        {
            // Example: with s = "a;b;c" and sep ";", it returns "a" and leaves "b;c". Repeated
            // calls walk through the fields, and the last call empties s.
            var pos = s.IndexOf(sep);
            string ret;
            if (pos < 0)
            {
                ret = s;
                s = "";
            }
            else
            {
                ret = s.Substring(0, pos);
                s = s.Substring(pos + sep.Length);
            }
            return ret;
        }

        public static void OpenUrl(Uri uri)
        {
            Device.OpenUri(uri);
        }

        public static void OpenUrl(string url)
        {
            // A relative url throws UriFormatException here.
            OpenUrl(new Uri(url));
        }

        // Label, Button, Entry, Editor, Picker, DatePicker, SearchBar, RadioButton and Span share one
        // FontFamily property.
        public static void SetFont(BindableObject view)
        {
            // An empty Config.Font keeps the platform's font.
            if (Config.Font != "") view.SetValue(Label.FontFamilyProperty, Config.Font);
        }
    }
}
