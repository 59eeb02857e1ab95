/*
 * Drives page navigation. Tests open and close pages and use toolbar menu and context entries.
 * They trigger actions that close, reload, restart or exit, and switch layouts with ":" and ">".
 * Controls are revealed by "#show" or by the geo rules, and absolute layouts and a gallery built
 * from a row's links are checked. Server calls run on another thread, so counts are polled through
 * Aufrufe and Anzahl, which lock the log while reading. Common.geopos is static and shared, so a
 * test that sets it puts it back to null.
 */
using System.IO;
using System.Linq;
using TelroRel;
using Xunit;

namespace Tests
{
    // Navigation, toolbar and visibility rules; page types.
    public class NavigationTest
    {
        // Waits until the server had n calls that start with the text, and checks there are no more.
        static void Aufrufe(Handy handy, string text, int n)
        {
            // Polls at most 100 times 30 ms, about three seconds, then asserts the exact number,
            // so extra calls fail too.
            for (int i = 0; i < 100 && Anzahl(handy, text) < n; i++) System.Threading.Thread.Sleep(30);
            Assert.Equal(n, Anzahl(handy, text));
        }

        /// <summary>
        /// The lock keeps the count from reading the log while the server appends to it.
        /// </summary>
        static int Anzahl(Handy handy, string text) { lock (handy.Server.Log) return handy.Server.Log.Count(l => l.StartsWith(text)); }

        /// <summary>
        /// Page "zwei" loads 'zweidaten' for itself and lists 'zliste' rows that open "zwei" again.
        /// It has one button per close, reload, restart, dial and exit action.
        /// </summary>
        const string Zwei = "{'name':'zwei','caption':'Zwei #CAPTION#','type':'stack','webservice':'zweidaten','controls':[{'type':'listview','webservice':'zliste','action':'zwei'}," +
            "{'type':'button','caption':'Zu','action':'#close'},{'type':'button','caption':'Zu neu','action':'#closereload'},{'type':'button','caption':'Zu Liste','action':'#closereloadlistview'}," +
            "{'type':'button','caption':'Oben','action':'#top'},{'type':'button','caption':'Neustart','action':'#refreshstart'},{'type':'button','caption':'Anrufen','action':'DIAL:1'}," +
            "{'type':'button','caption':'Anrufen3','action':'DIAL:3'},{'type':'button','caption':'Ende','action':'#exit'}]}";

        [Fact]
        public void SeitenOeffnenUndSchliessen()
        {
            using var handy = Handy.Seiten("{'name':'start','caption':'Start','type':'stack','controls':[{'type':'button','caption':'Öffnen','action':'zwei'}," +
                "{'type':'button','caption':'Fehlt','action':'gibtsnicht'}],'menu':[{'caption':'Hilfe','action':'zwei'}],'context':[{'caption':'Alarm','action':'#alert','name':'Titel','value':'Wert'}]}," + Zwei,
                "zweidaten.json", "{}", "zliste.json", "[{'id':'1','caption':'Zeile','dial':'111~222'}]");
            handy.Tippe("[Fehlt]");
            // An action naming no page shows an error dialog with the missing name.
            handy.Zeigt("┌ Fehler: Seite gibtsnicht nicht gefunden");
            handy.Input("OK");
            handy.Tippe("[Alarm] ⋮");
            // The context entry '#alert' shows a dialog titled with its 'name' and reading its
            // 'value'.
            handy.Zeigt("┌ Titel: Wert");
            handy.Input("OK");
            handy.Tippe("[Hilfe]");
            // The dial buttons stay hidden until a row with 'dial' numbers has been opened.
            Assert.DoesNotContain("[Anrufen", handy.Zeigt("• Zeile"));
            handy.Tippe("• Zeile");
            var screen = handy.Zeigt("[Anrufen\n    222]");
            // DIAL:1 shows 222, the second part of '111~222'. DIAL:3 points past the two parts, so
            // its button stays hidden.
            Assert.DoesNotContain("Anrufen3", screen);
            handy.Tippe("[Anrufen");
            handy.Zeigt("» Telefon wählt: 222");

            handy.Tippe("[Zu neu]");
            handy.Zeigt("== Zwei  ==");
            // The counts are totals since the start, so each step adds to the calls earlier steps
            // made.
            Aufrufe(handy, "GET zweidaten", 3);
            handy.Tippe("• Zeile");
            handy.Tippe("[Zu Liste]");
            handy.Zeigt("== Zwei  ==");
            Aufrufe(handy, "GET zliste", 5);
            handy.Tippe("[Neustart]");
            // "#refreshstart" loads the layout a second time.
            Aufrufe(handy, "GET layout", 2);
            handy.Ruhig();
            handy.Zeigt("== Start ==");
            handy.Tippe("[Öffnen]");
            handy.Tippe("• Zeile");
            handy.Tippe("[Oben]");
            Aufrufe(handy, "GET layout", 3);
            handy.Ruhig();
            // "#top" loads the layout again and returns to the start page with no back button.
            Assert.DoesNotContain("[< zurück]", handy.Zeigt("== Start =="));
            handy.Tippe("[Öffnen]");
            handy.Tippe("[Zu]");
            // "#close" goes back to the page below.
            handy.Zeigt("[Öffnen]");
            handy.Tippe("[Öffnen]");
            handy.Tippe("[Ende]");
            // "#exit" ends the app, which the helper records in Beendet.
            Assert.True(handy.Beendet);
        }

        [Fact]
        public void LayoutWechselnUndAktionen()
        {
            using var handy = Handy.Seiten("{'name':'start','caption':'Start','type':'stack','controls':[{'type':'button','caption':'Wechseln','action':':drei'}," +
                "{'type':'button','caption':'Behalten','action':'>vier'},{'type':'button','caption':'Web','action':'https://example.org/seite'}," +
                "{'type':'button','caption':'Html','action':'#html:https://example.org/h'},{'type':'button','caption':'Pdf','action':'pdf:https://example.org/a.pdf'}," +
                "{'type':'button','caption':'Zeigen','action':'#show:gruppe'},{'type':'buttonsub','caption':'Unterpunkt','name':'gruppe'},{'type':'buttonsub','caption':'Anderer','name':'andere'}," +
                "{'type':'button','caption':'Geo','status':'#ifgeo'},{'type':'button','caption':'Ohne Geo','status':'#ifnotgeo'},{'type':'button','caption':'Zu Tab','action':'tab2'}]," +
                "'menu':[{'caption':'Menü1','action':'tab2'}]},{'name':'tab2','caption':'Zwei','type':'stack','controls':[]}," +
                "{'name':'drei','caption':'Drei','type':'stack','controls':[{'type':'chat','webservice':'alt'},{'type':'waiting','action':':vier'}],'context':[{'caption':'Nur drei','action':'tab2'}]}," +
                "{'name':'vier','caption':'Vier','type':'stack','controls':[{'type':'label','caption':'Vierte Seite'}]}", "alt.json", "ERROR:Alte Antwort");
            var screen = handy.Zeigt("[Ohne Geo]");
            // With Common.geopos unset, '#ifgeo' hides its button and '#ifnotgeo' shows its one.
            // buttonsub controls start hidden.
            Assert.DoesNotContain("[Geo]", screen);
            Assert.DoesNotContain("[Unterpunkt]", screen);
            handy.Tippe("[Zeigen]");
            // "#show:gruppe" reveals only the buttonsub named 'gruppe'.
            Assert.DoesNotContain("[Anderer]", handy.Zeigt("[Unterpunkt]"));
            handy.Tippe("[Pdf]");
            // A 'pdf:' action hands the address to the browser.
            handy.Zeigt("» Browser öffnet: https://example.org/a.pdf");
            handy.Tippe("[Zu Tab]");
            handy.Zeigt("▸ Tab Zwei");
            handy.Tippe("Tab Start");
            handy.Tippe("[Web]");
            // A plain web address as an action opens a "Web" page showing it.
            Assert.Contains("[Web: https://example.org/seite]", handy.Zeigt("== Web =="));
            handy.Input("back");
            handy.Tippe("[Html]");
            // The "#html:" page is left through its own back button.
            handy.Tippe("[zurück]");
            handy.Tippe("[Html]");
            handy.Zeigt("[Web: https://example.org/h]");
            handy.Tippe("[zurück]");
            handy.Zeigt("[Behalten]");

            // ":" takes title and toolbar of the new layout; the old layout's chat call is dropped, so
            // its failure is not reported.
            Common.geopos = "51,11";
            handy.Tippe("[Wechseln]");
            screen = handy.Zeigt("Vierte Seite");
            Assert.Contains("== Vier ==", screen);
            Assert.DoesNotContain("[Menü1]", screen);
            handy.Ruhig();
            // No report with the prefix "exeption:" reaches the server.
            Assert.DoesNotContain(handy.Server.Log, l => l.StartsWith("exeption:"));
            handy.Start();
            handy.Tippe("[Behalten]");
            screen = handy.Zeigt("Vierte Seite");
            Assert.Contains("== Start ==", screen);
            Assert.Contains("[Menü1]", screen);
            // Resetting the static position keeps later tests from seeing one.
            Common.geopos = null;
        }

        [Fact]
        public void AbsoluteSeiteUndGalerie()
        {
            using var handy = Handy.Seiten("{'name':'start','caption':'Start','type':'absolute','config':{'margin':'5'},'controls':[{'type':'image','value':'oben.png','config':{'sekunden':'1'}}," +
                "{'type':'imagelower','value':'unten.png'},{'type':'images','value':'a.png,b.png','config':{'sekunden':'1'}}," +
                "{'type':'box2x3','caption':'Kachel','value':'2,3','color':'#ff0000,#ffffff,18,B','action':'liste'},{'type':'quatsch'}]}," +
                "{'name':'liste','caption':'Liste','type':'scrollview','config':{'marginview':'1,2,3,4'},'controls':[{'type':'listview','webservice':'bilder','action':'galerie'}]}," +
                "{'name':'galerie','caption':'Galerie','type':'carousel','controls':[]}",
                "bilder.json", "[{'id':'1','caption':'Urlaub','html':'<p>Schöne Tage</p>','link':'bild&file=101&x=1#Strand\\nbild&file=102&x=2#Berg'}]", "bild.json", "PNG");
            var screen = handy.Zeigt("Unbekannter Typ: quatsch");
            // In an absolute layout 'imagelower' is listed before 'image'. An unknown type shows a
            // text instead of failing.
            Assert.Contains("[Bild: unten.png]\n  4 [Bild: oben.png", screen);
            Assert.Contains("\n  5 Kachel", screen);
            handy.Zeigt("[Bild: a.png");
            handy.Zeigt("[Bild: b.png");
            handy.Tippe("Kachel");
            handy.Tippe("• Urlaub");
            screen = handy.Zeigt("Bild 1 / 2");
            Assert.Contains("Seite 1 von 2", screen);
            // The first picture is captioned with the text after '#' in its link line, followed by
            // the row's html as text.
            Assert.Contains("[Web: Strand\n    \n    Schöne Tage]", screen);
            handy.Input("next");
            handy.Zeigt("Bild 2 / 2");
            var galerie = Path.Combine(handy.Ordner, "downloads", "Bildergalerie");
            // Each link line fetches "bild" with its 'file' value, and the picture is saved under
            // that value, 102 for the second line. A ".nomedia" file sits next to the pictures.
            Assert.Equal("PNG", File.ReadAllText(Path.Combine(galerie, "102")));
            Assert.True(File.Exists(Path.Combine(galerie, ".nomedia")));
        }
    }
}
