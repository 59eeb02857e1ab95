using System.IO;
using TelroRel;
using Xunit;

namespace Tests
{
    // The app loads its layout and shows the start page (the login page without a token) and the
    // menu; a failing page call or an unreachable server shows "Fehler" and the "error" page.
    public class StartTest
    {
        const string Layout = "{'pages':[" +
            "{'name':'login','caption':'Anmeldung','type':'stack','controls':[{'type':'label','caption':'Bitte anmelden'}]}," +
            "{'name':'start','caption':'Start','type':'stack','webservice':'startdaten','controls':[{'type':'listview','webservice':'zeilen'}]}," +
            "{'name':'error','caption':'Fehler','type':'stack','controls':[{'type':'label','caption':'Keine Verbindung'}]}]," +
            "'menu':[{'caption':'Übersicht','action':'start'},{'caption':'Hilfe','action':'hilfe'}]}";

        [Fact]
        public void StartseiteUndMenue()
        {
            using var handy = new Handy("layout.json", Layout, "startdaten.json", "{}", "zeilen.json", "[{'id':'1','caption':'Erste Zeile','details':'Mehr'}]");
            handy.Start();
            handy.Zeigt("Bitte anmelden");
            Assert.Contains("== Anmeldung ==", handy.Screen);

            File.WriteAllText(Path.Combine(Common.ConfigPath, "token.txt"), "t1");
            handy.Start();
            var screen = handy.Zeigt("• Erste Zeile | Mehr");
            Assert.Contains("== Start ==", screen);
            Assert.Contains("GET zeilen&token=t1", handy.Server.Log);

            handy.Tippe("[≡ Menü]");
            screen = handy.Zeigt("== Menü ==");
            Assert.Contains("• Übersicht", screen);
            Assert.Contains("• Hilfe", screen);
        }

        [Fact]
        public void FehlerseiteWennSeitenaufrufOderServerFehlt()
        {
            using var handy = new Handy("layout.json", Layout);
            Directory.CreateDirectory(Common.ConfigPath);
            File.WriteAllText(Path.Combine(Common.ConfigPath, "token.txt"), "t1");
            handy.Start();
            var screen = handy.Zeigt("┌ Fehler: ");
            Assert.Contains("404", screen);
            Assert.Contains("Keine Verbindung", screen);

            // Without the server the stored layout is shown, and the start page's call fails too.
            handy.Server.Dispose();
            handy.Start();
            screen = handy.Zeigt("Keine Verbindung");
            Assert.Contains("┌ Fehler: ", screen);
            Assert.Contains("(1 weitere Meldung(en) dahinter)", screen);
        }
    }
}
