/*
 * Exercises list views fed by server replies. Tests cover tapping rows with a confirm, swipe
 * commands that update a row, and reloading from the server or a stored copy. Other tests cover
 * INFO and ERROR replies in place of rows, badge counts on tab, menu and app symbol, refresh pages
 * and a carousel. A row's 'caption', 'details' and 'badge' form the shown line, and its 'action'
 * or swipe fields decide what a tap or swipe does. CrossBadge.Current is read to check the
 * app-symbol count.
 */
using System.Threading;
using Plugin.Badge;
using TelroRel;
using Xunit;

namespace Tests
{
    // Lists, badges, refreshing, carousel.
    public class ListenTest
    {
        /// <summary>
        /// Apfel has badge 2 and a swipe command, Birne has badge 3 and its own action "eigen", and
        /// Kirsche has neither. Several tests rely on these captions and on the badge sum 5.
        /// </summary>
        const string Zeilen = "[{'id':'1','caption':'Apfel','details':'rot','badge':'2','swipecaption1':'Erledigt','swipecommand1':'erledigt&id=1','swipevisible1':true}," +
            "{'id':'2','caption':'Birne','details':'gelb','badge':'3','action':'eigen'},{'id':'3','caption':'Kirsche','details':'rot und klein'}]";

        // The pages, with a detail page and the page "eigen".
        static Handy Seiten(string seiten, params string[] files)
        {
            // The detail page takes its title and label from the tapped row, and "eigen" shows the
            // row's id.
            return Handy.Seiten(seiten + ",{'name':'detail','caption':'#CAPTION#','type':'stack','controls':[{'type':'label','caption':'Details: #DETAILS#'}]}," +
                "{'name':'eigen','caption':'Eigen #ID#','type':'stack','controls':[]}", files);
        }

        [Fact]
        public void ZeileTippenUndWischen()
        {
            using var handy = Seiten("{'name':'start','caption':'Liste','type':'stack','controls':[{'type':'listview','webservice':'liste','action':'detail','confirm':'Öffnen?'}]}",
                "liste.json", Zeilen, "erledigt.json", "{'caption':'Apfel (erledigt)','details':'fertig'}");
            handy.Tippe("• Apfel | rot | 2");
            // The list's 'confirm' asks first, titled with the row's caption.
            handy.Zeigt("┌ Apfel: Öffnen?");
            handy.Input("Ja");
            handy.Zeigt("Details: rot");
            handy.Input("back");
            handy.Tippe("• Birne");
            handy.Input("Ja");
            // Birne's own action "eigen" is taken over the list's "detail", but the confirm still
            // applies.
            handy.Zeigt("== Eigen 2 ==");
            handy.Input("back");
            handy.Tippe("⇠ Erledigt");
            // The swipe reply replaces caption and details of the row, while its badge 2 stays.
            handy.Zeigt("• Apfel (erledigt) | fertig | 2");
        }

        [Fact]
        public void NeuLadenVomServerOderAusDerKopie()
        {
            using var handy = Seiten("{'name':'start','caption':'Liste','type':'stack','controls':[{'type':'field','name':'suche','caption':'Suche:'}," +
                "{'type':'listview','webservice':'liste&nutzer=#TOKEN#'},{'type':'button','caption':'Neu','action':'#reloadlistview'},{'type':'button','caption':'Aktualisieren'," +
                "'webservice':'liste&nutzer=#TOKEN#','action':'#refreshlistview'},{'type':'button','caption':'Kopie','action':'#refreshlistview:liste&nutzer=#TOKEN#'}]}",
                "liste.json", Zeilen);
            handy.Zeigt("• Apfel");
            handy.Datei("liste.json", "[{'id':'4','caption':'Dattel','details':'braun'},{'id':'5','caption':'Feige','details':'rot'}]");
            handy.Tippe("[Neu]");
            // "#reloadlistview" fetches the list again and shows the new rows.
            handy.Zeigt("• Dattel");
            handy.Datei("liste.json", Zeilen);
            handy.Tippe("[Aktualisieren]");
            handy.Zeigt("• Birne");
            handy.Schreibe("Suche:", "ROT");
            handy.Tippe("[Kopie]");
            // "Kopie" shows the Dattel/Feige rows filtered by the search text regardless of case.
            // Feige, with details "rot", stays; Dattel, with "braun", does not.
            var screen = handy.Zeigt("• Feige");
            Assert.DoesNotContain("• Dattel", screen);
            handy.Tippe("[Aktualisieren]");
            handy.Zeigt("• Birne");
            handy.Server.Dispose();
            handy.Tippe("[Aktualisieren]");
            // With the server disposed, refreshing still shows the filtered Dattel/Feige rows.
            Assert.DoesNotContain("• Dattel", handy.Zeigt("• Feige"));
        }

        [Fact]
        public void InfoErsetztDieListeUndFehlerMeldet()
        {
            using var handy = Seiten("{'name':'start','caption':'Liste','type':'stack','controls':[{'type':'label','caption':'Oben'},{'type':'listview','webservice':'info'}," +
                "{'type':'label','caption':'Unten'},{'type':'listview','webservice':'kaputt'}]}", "info.json", "INFO:Nichts da", "kaputt.json", "ERROR:Kaputt|ACTION:eigen");
            // The failing second list both reports the error and opens "eigen" from its ACTION.
            var screen = handy.Zeigt("== Eigen  ==");
            Assert.Contains("┌ Fehler: Kaputt", screen);
            handy.Input("OK");
            handy.Input("back");
            // The INFO text takes the list's place between the two labels.
            Assert.Contains("Oben\n  4 Nichts da\n  5 Unten", handy.Zeigt("Nichts da"));
        }

        [Fact]
        public void BadgesAnTabMenueUndSymbol()
        {
            using var handy = Seiten("{'name':'start','caption':'Liste','type':'badgeXY','controls':[{'type':'listview','webservice':'liste'}," +
                "{'type':'button','caption':'Fünf','action':'#badge5'},{'type':'button','caption':'Weg','action':'#badge'}]}," +
                "{'name':'tab2','caption':'Zwei','type':'stack','controls':[]}", "liste.json", Zeilen);
            // A page of type 'badgeXY' shows the sum of the row badges, 2 + 3 = 5, on its tab and
            // on the app symbol.
            var screen = handy.Zeigt("▸ Tab Liste (5)");
            Assert.Contains("App-Symbol mit Badge 5", screen);
            handy.Tippe("[Weg]");
            // "#badge" without a number sets the app symbol count to 0.
            Assert.Equal(0, CrossBadge.Current.Count);
            handy.Input("menu");
            // The menu entry still shows the 5 summed from the rows.
            handy.Zeigt("• Start | 5");
            handy.Input("back");
            handy.Tippe("[Fünf]");
            handy.Zeigt("App-Symbol mit Badge 5");

            // A page of type "badge" counts the rows; none clears the badges.
            handy.Datei("layout.json", "{'pages':[{'name':'start','caption':'Liste','type':'badge','controls':[{'type':'listview','webservice':'liste'}]}],'menu':[{'caption':'Start','action':'start'}]}");
            handy.Start();
            // Here the count is the number of rows, three, not the sum of their badges.
            handy.Zeigt("App-Symbol mit Badge 3");
            handy.Datei("liste.json", "[]");
            handy.Start();
            handy.Zeigt("(Liste leer)");
            Assert.Equal(0, CrossBadge.Current.Count);
        }

        [Fact]
        public void RefreshSeitenUndRefreshview()
        {
            using var handy = Seiten("{'name':'start','caption':'Start','type':'stack','controls':[{'type':'button','caption':'Los','action':'refreshliste'}]}," +
                "{'name':'refreshliste','caption':'Übersicht','type':'stack','controls':[{'type':'listview','webservice':'liste','action':'ziehen'}]}," +
                "{'name':'ziehen','caption':'Ziehen','type':'refreshview','controls':[{'type':'field','name':'x','caption':'X:','value':'anfang'}]}",
                "liste.json", "[{'id':'1','caption':'Eins'}]");
            handy.Tippe("[Los]");
            handy.Tippe("• Eins");
            handy.Schreibe("X:", "geändert");
            // The refresh button of a 'refreshview' page rebuilds it, so the field returns to its
            // 'value'.
            handy.Tippe("[↻ aktualisieren]");
            handy.Zeigt("✎ anfang");

            handy.Datei("liste.json", "[{'id':'2','caption':'Zwei'}]");
            handy.Input("back");
            // Going back shows the list as it was, without reloading.
            handy.Zeigt("• Eins");
            handy.Input("resume");
            // "resume" reloads the page, now with the new rows.
            handy.Zeigt("• Zwei");
            handy.Datei("liste.json", "[{'id':'3','caption':'Drei'}]");
            handy.Tippe("• Zwei");
            // After staying just over two seconds on the next page, the list shows the new rows on
            // return.
            Thread.Sleep(2100);
            handy.Input("back");
            handy.Zeigt("• Drei");
        }

        [Fact]
        public void KarussellKarten()
        {
            using var handy = Seiten("{'name':'start','caption':'Karussell','type':'stack','controls':[{'type':'carousel300','webservice':'liste','action':'detail'},{'type':'carousel','webservice':'info'}]}",
                "liste.json", Zeilen, "info.json", "INFO:Keine Angebote");
            var screen = handy.Zeigt("▭ Kirsche | rot und klein");
            // Three rows give three dots, with the first one filled.
            Assert.Contains("●○○", screen);
            handy.Zeigt("Keine Angebote");
            handy.Tippe("▭ Birne");
            // Tapping a card opens the carousel's action page with that row.
            handy.Zeigt("Details: gelb");
        }
    }
}
