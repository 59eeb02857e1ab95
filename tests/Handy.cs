using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using Headless;
using Server;
using TelroRel;
using TelroRel.Head;
using Xamarin.Forms;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
    // The app on the platform stand-in against the server stand-in, over data the test writes.
    public sealed class Handy : IDisposable
    {
        static readonly Phone phone = new Phone();
        public readonly StandInServer Server;
        public readonly string Ordner;
        public readonly string Daten;

        // files: name and content of the server's files; ' stands for " in them.
        public Handy(params string[] files)
        {
            Ordner = Directory.CreateTempSubdirectory("telrorel").FullName;
            Daten = Path.Combine(Ordner, "server");
            Directory.CreateDirectory(Daten);
            for (int i = 0; i < files.Length; i += 2) Datei(files[i], files[i + 1]);
            Server = new StandInServer(Daten);
            Config.Url = Server.Url;
            Common.ConfigPath = Path.Combine(Ordner, "app");
            DependencyService.RegisterSingleton<ITelroRel>(new Geraet(phone, Path.Combine(Ordner, "downloads")));
        }

        public void Datei(string name, string text)
        {
            File.WriteAllText(Path.Combine(Daten, name), text.Replace('\'', '"'));
        }

        public Handy Start()
        {
            phone.Camera.Present = true;
            phone.Errors.Clear();
            phone.Load(() => new App());
            return this;
        }

        // The app, logged in, on these pages with the menu entry "Start"; with a page "tab2", start and
        // tab2 are static tabs.
        public static Handy Seiten(string seiten, params string[] files)
        {
            var handy = new Handy(files);
            var tabs = seiten.Contains("'tab2'") ? "['start','tab2']" : "[]";
            handy.Datei("layout.json", "{'pages':[" + seiten + "],'menu':[{'caption':'Start','action':'start'}],'statictabs':" + tabs + "}");
            return handy.Angemeldet();
        }

        // Starts the app logged in (token "t").
        public Handy Angemeldet()
        {
            Directory.CreateDirectory(Common.ConfigPath);
            File.WriteAllText(Path.Combine(Common.ConfigPath, "token.txt"), "t");
            return Start();
        }

        // What the app posted to the webservice.
        public string Gepostet(string name) { return File.ReadAllText(Path.Combine(Daten, name + ".posted.json")); }

        public string Screen { get { return phone.Screen(); } }
        public bool Beendet { get { return phone.HasQuit; } }

        // Waits until the app has had nothing to do for a while.
        public void Ruhig() { phone.WaitQuiet(200); }

        // Waits until the screen shows the text, and returns the screen.
        public string Zeigt(string text, int ms = 5000)
        {
            var end = DateTime.Now.AddMilliseconds(ms);
            string screen;
            while (!(screen = Screen).Contains(text))
            {
                if (DateTime.Now > end) throw new Xunit.Sdk.XunitException("Nicht auf dem Bildschirm: " + text + "\n" + screen + string.Join("\n", phone.Errors));
                Thread.Sleep(30);
            }
            return screen;
        }

        // Waits until the server has had a call that starts with the text.
        public void ServerHat(string text)
        {
            var end = DateTime.Now.AddSeconds(5);
            while (!Gehoert(text))
            {
                if (DateTime.Now > end) throw new Xunit.Sdk.XunitException("Kein Aufruf " + text + " in\n" + string.Join("\n", Server.Log));
                Thread.Sleep(30);
            }
        }

        bool Gehoert(string text)
        {
            lock (Server.Log) return Server.Log.Exists(l => l.StartsWith(text));
        }

        public int Zeile(string text)
        {
            Zeigt(text);
            return phone.Find(text);
        }

        public void Input(string command)
        {
            var answer = phone.Input(command);
            if (answer != "") throw new Xunit.Sdk.XunitException(answer + "\n" + Screen);
        }

        // Taps the line with the text; a button locked while the page loads is tapped again.
        public void Tippe(string text)
        {
            for (int i = 0; i < 100; i++)
            {
                var answer = phone.Input("tap " + Zeile(text));
                if (answer == "") return;
                if (answer != "Der Knopf ist gesperrt.") throw new Xunit.Sdk.XunitException(answer + "\n" + Screen);
                Thread.Sleep(30);
            }
        }

        // Types into the field below the caption.
        public void Schreibe(string caption, string text) { Input("type " + (Zeile(caption) + 1) + " " + text); }

        public void Dispose()
        {
            Server.Dispose();
            Directory.Delete(Ordner, true);
        }
    }
}
