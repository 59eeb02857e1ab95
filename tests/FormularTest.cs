/*
 * Drives scripted forms through the Handy helper. Each test builds pages from single-quoted JSON
 * and pairs every server call name with a canned reply file. It then types, picks and taps by
 * on-screen text. The checks read both what is shown and the body each call received. Field values
 * go out as one JSON object per post, keyed by control name. Replies decide what follows: an "ok"
 * text, an ERROR with a follow-up page, a selected row that fills placeholders, an empty body or
 * plain text.
 */
using TelroRel;
using Xunit;

namespace Tests
{
    // Forms post what the user typed or chose, and handle the reply; nested controls.
    public class FormularTest
    {
        static Handy Formular(string controls, params string[] files)
        {
            // The page "ziel" shows #CAPTION# and #ID# in its caption and label, so a row picked
            // from a reply becomes visible. The files argument alternates a file name and its
            // content.
            return Handy.Seiten("{'name':'start','caption':'Formular','type':'scrollview','controls':[" + controls + "]}," +
                "{'name':'ziel','caption':'Ziel #CAPTION#','type':'stack','controls':[{'type':'label','caption':'Auswahl #ID#'}]}", files);
        }

        [Fact]
        public void FelderWerdenGepostet()
        {
            using var handy = Formular(
                "{'type':'field','name':'f1','caption':'Feld:','value':'wert1'},{'type':'fieldpassword','name':'f2','caption':'Passwort:'}," +
                "{'type':'fielddisabled','name':'f3','caption':'Gesperrt:','value':'fest'},{'type':'fieldtext','name':'f4','caption':'Text:'}," +
                "{'type':'fielddate','name':'f5','caption':'Datum:'},{'type':'fieldcombo','name':'f6','caption':'Combo:','webservice':'combo','value':'b'}," +
                "{'type':'fielddropdown','name':'f7','caption':'Dropdown:','confirm':'1=Eins,2=Zwei,drei','value':'2'}," +
                "{'type':'fieldradio','name':'f8','caption':'Radio:','confirm':'rot,grün','value':'grün'},{'type':'fieldrating5','name':'f9','caption':'Sterne:','value':'2'}," +
                "{'type':'fieldsearch','name':'f10'},{'type':'hidden','name':'f11','value':'versteckt'},{'type':'checkboxes','webservice':'checks'}," +
                "{'type':'button','caption':'Senden','webservice':'senden','confirm':'Wirklich?','value':'Enter'}",
                "combo.json", "[{'id':'a','caption':'Alpha'},{'id':'b','caption':'Beta'}]", "checks.json", "[{'id':'c1','caption':'News','details':'x'},{'id':'c2','caption':'Werbung','details':''}]",
                "senden.json", "{'ok':'Gespeichert'}");
            handy.Zeigt("▾ Beta  {Alpha | Beta}");
            var screen = handy.Zeigt("[ ] Werbung");
            Assert.Contains("✎ fest (gesperrt)", screen);
            Assert.Contains("▾ Zwei  {Eins | Zwei | drei}", screen);
            Assert.Contains("(•) grün", screen);
            handy.Schreibe("Passwort:", "pw");
            handy.Schreibe("Text:", "Hallo Welt");
            // The date picker sits one row under its caption, hence the +1. The combo is picked on
            // the row that lists its choices.
            handy.Input("pick " + (handy.Zeile("Datum:") + 1) + " 01.02.2026");
            handy.Input("pick " + handy.Zeile("{Alpha") + " Alpha");
            handy.Tippe("( ) rot");
            // This taps the row four below "Sterne:", and the expected body below has f9 as '4'.
            handy.Input("tap " + (handy.Zeile("Sterne:") + 4));
            handy.Tippe("[ ] Werbung");
            handy.Tippe("[Senden]");
            handy.Zeigt("┌ Senden: Wirklich?");
            handy.Input("Nein");
            // Answering the confirm with "Nein" must leave no post in the server log.
            Assert.DoesNotContain("POST senden&token=t", handy.Server.Log);

            // Return in a field above the "Enter" button fires it.
            handy.Input("enter " + handy.Zeile("✎ wert1"));
            handy.Input("Ja");
            handy.Zeigt("┌ Hinweis: Gespeichert");
            // Every named control is posted, including the disabled and hidden ones. f7 posts the
            // key '2' of "2=Zwei". Checkbox 'c1', whose details are non-empty, posts '1' without
            // being tapped.
            Assert.Equal("{'f1':'wert1','f2':'pw','f3':'fest','f4':'Hallo Welt','f5':'01.02.2026','f6':'a','f7':'2','f8':'rot','f9':'4','f10':'','f11':'versteckt','c1':'1','c2':'1'}".Replace('\'', '"'),
                handy.Gepostet("senden"));
        }

        [Fact]
        public void AntwortenDesServers()
        {
            using var handy = Formular(
                "{'type':'field','name':'q','caption':'Frage:','value':'Hallo Welt'},{'type':'button','caption':'Fehler','webservice':'fehler'}," +
                "{'type':'button','caption':'Auswahl','webservice':'auswahl'},{'type':'button','caption':'Leer','webservice':'leer&q=#FIELD:q#','action':'ziel'}," +
                "{'type':'button','caption':'Kaputt','webservice':'kaputt'}",
                "fehler.json", "ERROR:Falsch|ACTION:ziel", "auswahl.json", "{'auswahl':'{\\'id\\':\\'9\\',\\'caption\\':\\'Neun\\',\\'action\\':\\'ziel\\'}'}",
                "leer.json", "", "kaputt.json", "kein JSON");
            handy.Tippe("[Fehler]");
            // An ERROR reply with ACTION both shows the error and opens the named page.
            Assert.Contains("== Ziel  ==", handy.Zeigt("┌ Fehler: Falsch"));
            handy.Input("OK");
            handy.Input("back");
            handy.Tippe("[Auswahl]");
            // The selected row fills #CAPTION# and #ID# of "ziel" with 'Neun' and '9'.
            Assert.Contains("Auswahl 9", handy.Zeigt("== Ziel Neun =="));
            handy.Input("back");
            handy.Schreibe("Frage:", "a&b");
            handy.Tippe("[Leer]");
            handy.Zeigt("== Ziel  ==");
            // #FIELD:q# is replaced by the field text exactly as typed, so the '&' ends up inside
            // the query.
            Assert.Contains("POST leer&q=a&b&token=t", handy.Server.Log);
            handy.Input("back");
            handy.Tippe("[Kaputt]");
            // A reply that is not JSON is shown in a dialog titled "?".
            handy.Zeigt("┌ ?: kein JSON");
        }

        [Fact]
        public void BloeckePostenNurIhreFelder()
        {
            using var handy = Formular("{'type':'controls','webservice':'bloecke'}",
                "bloecke.json", "[{'id':'11','controls':[{'type':'label','caption':'Position 11'},{'type':'field','name':'menge','caption':'Menge 11:'}," +
                "{'type':'button','caption':'Buchen 11','webservice':'buchen'}]},{'id':'12','controls':[{'type':'label','caption':'Position 12'}," +
                "{'type':'field','name':'menge','caption':'Menge 12:'},{'type':'button','caption':'Buchen 12','webservice':'buchen'}]}]",
                "buchen.json", "{'ok':'gebucht'}");
            handy.Schreibe("Menge 11:", "3");
            handy.Schreibe("Menge 12:", "5");
            handy.Tippe("[Buchen 12]");
            handy.Zeigt("┌ Hinweis: gebucht");
            // Both blocks hold a field named 'menge'. The button of block 12 posts only its own
            // block's field, so the 3 typed in block 11 never appears.
            Assert.Equal("{\"menge\":\"5\"}", handy.Gepostet("buchen"));
        }
    }
}
