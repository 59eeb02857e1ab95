// Part of the phone platform stand-in: input by the numbers of the screen's lines, as a user's taps,
// typing, choices, the back button, a dialog's answer, a scanner's result and a pin's info window.
using System;
using System.Globalization;
using System.Linq;
using Xamarin.Forms;
using Xamarin.Forms.Internals;
using Xamarin.Forms.Maps;
using ZXing.Net.Mobile.Forms;

namespace Headless
{
    public partial class Phone
    {
        public const string Help =
            "N | tap N            tippt Zeile N an (Knopf, Zeile, Symbol, Menü, Tab, Pin, Antwort)\n" +
            "type N text          schreibt text in das Feld N\n" +
            "enter N              drückt Return im Feld N\n" +
            "pick N eintrag       wählt den Eintrag (oder das Datum tt.mm.jjjj) in Zeile N\n" +
            "scan [N] text        gibt dem Scanner (Zeile N) den gelesenen Code\n" +
            "photo DATEI          die Kamera nimmt dieses Bild auf\n" +
            "camera off | on      schaltet die Kamera des Telefons ab oder wieder an\n" +
            "back | menu | next | prev | resume\n" +
            "OK | Ja | Nein | ... beantwortet die offene Meldung mit diesem Knopf";

        // Carries out one command; returns what the phone says about it ("" when it was done).
        public string Input(string command)
        {
            return Invoke(() =>
            {
                try
                {
                    return Do(command.Trim());
                }
                catch (Exception e)
                {
                    return "Fehler: " + e.Message;
                }
            });
        }

        string Do(string command)
        {
            if (command == "") return "";
            var parts = command.Split(' ', 3);
            var verb = parts[0].ToLower();
            if (Dialogs.Count > 0)
            {
                var dialog = Dialogs[Dialogs.Count - 1];
                var button = Buttons(dialog).FirstOrDefault(b => string.Equals(b, command, StringComparison.OrdinalIgnoreCase));
                if (button != null) return Answer(dialog, button);
            }
            if (int.TryParse(verb, out var number)) return Tap(number);
            var arg = parts.Length > 1 ? parts[1] : "";
            var rest = parts.Length > 2 ? parts[2] : "";
            int.TryParse(arg, out number);
            switch (verb)
            {
                case "tap": return Tap(number);
                case "type": return Type(Target(number), rest);
                case "enter": return Enter(Target(number));
                case "pick": return Pick(Target(number), rest);
                case "scan": return number > 0 ? Scan(Target(number), rest) : Scan(lines.Select(l => l.Target).FirstOrDefault(t => t is ZXingScannerView || t is ZXingScannerPage), command.Substring(5));
                case "photo":
                    if (!Camera.Waiting) return "Die Kamera nimmt gerade nicht auf.";
                    Camera.Take(command.Substring(6).Trim());
                    return "";
                case "camera" when arg == "off" || arg == "on":
                    Camera.Present = arg == "on";
                    return "";
                case "back": return Back();
                case "menu": return Menu();
                case "next": return Turn(1);
                case "prev": return Turn(-1);
                case "resume":
                    App.SendResume();
                    return "";
                default: return "Unbekannter Befehl. " + Help;
            }
        }

        object Target(int number)
        {
            return number >= 1 && number <= lines.Count ? lines[number - 1].Target : null;
        }

        static string[] Buttons(object dialog)
        {
            if (dialog is AlertArguments alert) return new[] { alert.Accept, alert.Cancel }.Where(b => b != null).ToArray();
            var sheet = (ActionSheetArguments)dialog;
            return new[] { sheet.Destruction, sheet.Cancel }.Concat(sheet.Buttons).Where(b => b != null).ToArray();
        }

        string Answer(object dialog, string button)
        {
            Dialogs.Remove(dialog);
            if (dialog is AlertArguments alert) alert.SetResult(button == alert.Accept);
            else ((ActionSheetArguments)dialog).SetResult(button);
            return "";
        }

        static void Tapped(View view)
        {
            foreach (var tap in view.GestureRecognizers.OfType<TapGestureRecognizer>()) tap.SendTapped(view);
        }

        string Tap(int number)
        {
            switch (Target(number))
            {
                case "menu": return Menu();
                case "back": return Back();
                case DialogChoice choice: return Answer(choice.Dialog, choice.Button);
                case TabChoice tab:
                    tab.Tabs.CurrentPage = tab.Page;
                    return "";
                case ToolbarItem item:
                    ((IMenuItemController)item).Activate();
                    return "";
                case Button button:
                    if (!button.IsEnabled) return "Der Knopf ist gesperrt.";
                    ((IButtonController)button).SendClicked();
                    return "";
                // Unlike a phone, where a disabled ImageButton ignores taps, this clicks it even
                // while IsEnabled is false.
                case ImageButton imageButton:
                    ((IButtonController)imageButton).SendClicked();
                    return "";
                case Row row:
                    if (row.View != null) Tapped(row.View);
                    row.List.NotifyRowTapped(row.Index, row.Cell);
                    return "";
                case SpanTap span:
                    foreach (var tap in span.Span.GestureRecognizers.OfType<TapGestureRecognizer>()) tap.SendTapped(span.Label);
                    return "";
                case SwipeItemView swipe:
                    swipe.OnInvoked();
                    return "";
                case RadioButton radio:
                    radio.IsChecked = true;
                    return "";
                case Switch sw:
                    sw.IsToggled = !sw.IsToggled;
                    return "";
                case SwitchCell cell:
                    cell.On = !cell.On;
                    return "";
                case Pin pin:
                    pin.SendInfoWindowClicked();
                    return "";
                case RefreshView refresh:
                    // A tap sets IsRefreshing here, while on a phone only a pull-down gesture
                    // starts a refresh.
                    refresh.IsRefreshing = true;
                    return "";
                case View view when Tappable(view):
                    Tapped(view);
                    return "";
                default: return "Zeile " + number + " nimmt kein Tippen an.";
            }
        }

        static string Type(object target, string text)
        {
            switch (target)
            {
                case InputView input:
                    // The text replaces the field's content in one step, even in a disabled or
                    // read-only field, which a user couldn't type into on a phone.
                    input.Text = text;
                    return "";
                default: return "Dort kann man nicht schreiben.";
            }
        }

        static string Enter(object target)
        {
            switch (target)
            {
                case Entry entry:
                    ((IEntryController)entry).SendCompleted();
                    return "";
                case SearchBar search:
                    search.OnSearchButtonPressed();
                    return "";
                default: return "Dort gibt es kein Return.";
            }
        }

        static string Pick(object target, string text)
        {
            switch (target)
            {
                case Picker picker:
                    var index = picker.Items.IndexOf(text);
                    if (index < 0) return "Kein Eintrag " + text + ".";
                    picker.SelectedIndex = index;
                    return "";
                case DatePicker date:
                    date.Date = DateTime.ParseExact(text, "dd.MM.yyyy", CultureInfo.InvariantCulture);
                    return "";
                default: return "Dort gibt es nichts zu wählen.";
            }
        }

        static string Scan(object target, string text)
        {
            // Every scan is reported as a QR code with no raw bytes, whereas a real scanner
            // reports the format it actually read.
            var result = new ZXing.Result(text, null, null, ZXing.BarcodeFormat.QR_CODE);
            switch (target)
            {
                case ZXingScannerView view:
                    if (!view.IsScanning) return "Der Scanner ist aus.";
                    view.RaiseScanResult(result);
                    return "";
                case ZXingScannerPage page:
                    page.RaiseScanResult(result);
                    return "";
                default: return "Kein Scanner.";
            }
        }

        string Back()
        {
            if (Camera.Waiting)
            {
                Camera.Cancel();
                return "";
            }
            if (Dialogs.Count > 0)
            {
                var dialog = Dialogs[Dialogs.Count - 1];
                return Answer(dialog, dialog is AlertArguments alert ? alert.Cancel ?? alert.Accept : ((ActionSheetArguments)dialog).Cancel);
            }
            // An open menu closes first, as on Android.
            if (App.MainPage is FlyoutPage flyout && flyout.IsPresented)
            {
                flyout.IsPresented = false;
                return "";
            }
            // Where a phone would leave the app, this only reports it.
            return App.MainPage.SendBackButtonPressed() ? "" : "Zurück verlässt die App.";
        }

        string Menu()
        {
            if (!(App.MainPage is FlyoutPage flyout)) return "Kein Menü.";
            flyout.IsPresented = true;
            return "";
        }

        string Turn(int step)
        {
            var carousel = ShownPages().OfType<CarouselPage>().LastOrDefault();
            if (carousel == null) return "Keine Bildergalerie.";
            var pos = carousel.Children.IndexOf(carousel.CurrentPage) + step;
            if (pos < 0 || pos >= carousel.Children.Count) return "Keine weitere Seite.";
            carousel.CurrentPage = carousel.Children[pos];
            return "";
        }
    }
}
