using System;
using System.IO;
using Headless;
using Xamarin.Forms;

namespace TelroRel.Head
{
    // The head: what the platform project of a phone is. It starts the platform stand-in, registers
    // the device services, creates the app and runs the commands read from standard input, printing
    // the screen after each.
    public static class Program
    {
        public static void Main()
        {
            var phone = new Phone();
            var downloads = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Downloads", "TelroRel");
            DependencyService.RegisterSingleton<ITelroRel>(new Geraet(phone, downloads));
            phone.Load(() => new App());
            phone.WaitQuiet();
            Console.Write(phone.Screen());
            string line;
            while (!phone.HasQuit && (line = Console.ReadLine()) != null)
            {
                var answer = line.Trim() == "help" ? Phone.Help : phone.Input(line);
                phone.WaitQuiet();
                if (answer != "") Console.WriteLine("» " + answer);
                Console.WriteLine();
                Console.Write(phone.HasQuit ? "(App beendet)\n" : phone.Screen());
            }
        }
    }

    // The device's services for the app.
    public class Geraet : ITelroRel
    {
        readonly Phone phone;
        readonly string downloads;

        public Geraet(Phone phone, string downloads)
        {
            this.phone = phone;
            this.downloads = downloads;
        }

        public void Alert(string title, string message)
        {
            phone.ShowAlert(title, message);
        }

        public void Dial(string number)
        {
            phone.Notice("Telefon wählt: " + number);
        }

        public bool HasPermissionFilesystem()
        {
            return true;
        }

        public string GetDownloadPath(string folder)
        {
            return Directory.CreateDirectory(Path.Combine(downloads, folder)).FullName;
        }

        // This machine has no other storage.
        public string GetDownloadPath(string folder, int n)
        {
            return n == 0 ? GetDownloadPath(folder) : "";
        }
    }
}
