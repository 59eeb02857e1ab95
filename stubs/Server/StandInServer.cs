// Stand-in for the app's server, which is not here: it serves a data folder on loopback. The reply to
// ?action=NAME (the part before the first '&') is the file NAME.json of the folder; a POST also keeps
// the posted JSON as NAME.posted.json; ?bild=NAME and other paths are files of the folder; "exeption:"
// reports are logged; a missing file is a 404.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;

namespace Server
{
    public class StandInServer : IDisposable
    {
        readonly HttpListener listener = new HttpListener();
        public string Folder { get; }
        public string Url { get; }
        // The calls received, as "GET name&more=...&token=..." and "exeption:text".
        public List<string> Log { get; } = new List<string>();

        public StandInServer(string folder, int port = 0)
        {
            Folder = Path.GetFullPath(folder);
            if (port == 0)
            {
                var probe = new TcpListener(IPAddress.Loopback, 0);
                probe.Start();
                port = ((IPEndPoint)probe.LocalEndpoint).Port;
                probe.Stop();
            }
            Url = "http://127.0.0.1:" + port + "/";
            listener.Prefixes.Add(Url);
            listener.Prefixes.Add("http://localhost:" + port + "/");
            listener.Start();
            Task.Run(Serve);
        }

        async Task Serve()
        {
            while (listener.IsListening)
            {
                HttpListenerContext context;
                try
                {
                    context = await listener.GetContextAsync();
                }
                catch (Exception)
                {
                    return;
                }
                try
                {
                    Answer(context);
                }
                catch (Exception e)
                {
                    Console.Error.WriteLine(e);
                }
                context.Response.Close();
            }
        }

        void Answer(HttpListenerContext context)
        {
            var request = context.Request;
            var action = request.QueryString["action"];
            string file;
            if (action != null)
            {
                if (action.StartsWith("exeption:"))
                {
                    Note(action);
                    return;
                }
                Note(request.HttpMethod + " " + WebUtility.UrlDecode(request.Url.Query).Substring("?action=".Length));
                if (request.HttpMethod == "POST")
                {
                    using var reader = new StreamReader(request.InputStream, Encoding.UTF8);
                    File.WriteAllText(Path.Combine(Folder, action + ".posted.json"), reader.ReadToEnd());
                }
                file = action + ".json";
            }
            else file = request.QueryString["bild"] ?? WebUtility.UrlDecode(request.Url.AbsolutePath.TrimStart('/'));
            var path = Path.GetFullPath(Path.Combine(Folder, file));
            if (!path.StartsWith(Folder + Path.DirectorySeparatorChar) || !File.Exists(path))
            {
                Note("404 " + file);
                context.Response.StatusCode = 404;
                return;
            }
            var data = File.ReadAllBytes(path);
            context.Response.ContentType = path.EndsWith(".json") ? "application/json; charset=utf-8" : "application/octet-stream";
            context.Response.OutputStream.Write(data, 0, data.Length);
        }

        void Note(string text)
        {
            lock (Log) Log.Add(text);
            Console.WriteLine(text);
        }

        public void Dispose()
        {
            listener.Stop();
        }

        static void Main(string[] args)
        {
            if (args.Length < 1)
            {
                Console.Error.WriteLine("Aufruf: Server <Datenordner> [Port]");
                return;
            }
            var server = new StandInServer(args[0], args.Length > 1 ? int.Parse(args[1]) : 5080);
            Console.WriteLine("Server-Stand-in auf " + server.Url + " mit " + server.Folder);
            Task.Delay(-1).Wait();
        }
    }
}
