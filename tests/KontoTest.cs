/*
 * Covers login with a token reply, logout, and page data that fills placeholders and hides buttons
 * by status. It also covers saved settings that enter the server calls, clearing the cache, and
 * the info page. Token, settings and cached replies are files in Common.ConfigPath, so the
 * assertions check those files as well as the screen. Seiten is the whole layout each test serves
 * as layout.json.
 */
using System.IO;
using TelroRel;
using Xunit;

namespace Tests
{
    // Login and logout, page data, settings, diagnostics.
    public class KontoTest
    {
        /// <summary>
        /// Page "kunde" has its own webservice, and "#CONFIG#" in it adds the saved settings to the
        /// call. Page "statisch" uses "-" and so loads nothing. Page "kaputt" holds a control type
        /// that cannot be built.
        /// </summary>
        const string Seiten = "{'pages':[" +
            "{'name':'login','caption':'Anmeldung','type':'stack','controls':[{'type':'field','name':'benutzer','caption':'Benutzer:'}," +
            "{'type':'fieldpassword','name':'passwort','caption':'Passwort:'},{'type':'button','caption':'Anmelden','webservice':'login'}]}," +
            "{'name':'start','caption':'Start','type':'stack','controls':[{'type':'button','caption':'Kunde','action':'kunde'}," +
            "{'type':'button','caption':'Einstellungen','action':'config'},{'type':'button','caption':'Info','action':'info'}," +
            "{'type':'button','caption':'Kaputt','action':'kaputt'},{'type':'button','caption':'Abmelden','action':'#logout'}]}," +
            "{'name':'kunde','caption':'Kunde','type':'stack','webservice':'kunde&id=7#CONFIG#','controls':[" +
            "{'type':'label','caption':'Ort: #EXTRA1# / #DETAILS#'},{'type':'field','name':'name','caption':'Name:','value':'kundenname'}," +
            "{'type':'button','caption':'Nur aktiv','status':'aktiv'},{'type':'button','caption':'Nur gesperrt','status':'gesperrt'}," +
            "{'type':'button','caption':'Statisch','action':'statisch'}]}," +
            "{'name':'statisch','caption':'Statisch','type':'stack','webservice':'-','controls':[{'type':'label','caption':'Auswahl: [#CAPTION#]'}]}," +
            "{'name':'config','caption':'Einstellungen','type':'stack','controls':[{'type':'field','name':'server','caption':'Server:','value':'server'}," +
            "{'type':'field','name':'farbe','caption':'Farbe:'},{'type':'button','caption':'Speichern','action':'#saveconfig'}," +
            "{'type':'button','caption':'Cache löschen','action':'#cacheloeschen'}]}," +
            "{'name':'info','caption':'Info','type':'stack','controls':[{'type':'html','caption':'#INFO#'}]}," +
            "{'name':'kaputt','caption':'Kaputt','type':'stack','controls':[{'type':'fieldratingX','name':'r'}]}]}";

        /// <summary>
        /// Builds a path inside Common.ConfigPath, where token.txt, config.txt and cached replies
        /// are kept.
        /// </summary>
        static string Datei(string name) { return Path.Combine(Common.ConfigPath, name); }

        [Fact]
        public void AnmeldenUndAbmelden()
        {
            using var handy = new Handy("layout.json", Seiten, "login.json", "ERROR:Passwort falsch");
            handy.Start();
            handy.Schreibe("Benutzer:", "anna");
            handy.Schreibe("Passwort:", "geheim");
            handy.Tippe("[Anmelden]");
            // An ERROR reply keeps the login page and shows the message. The typed fields are
            // still posted, but no token is stored.
            var screen = handy.Zeigt("┌ Fehler: Passwort falsch");
            Assert.Contains("== Anmeldung ==", screen);
            Assert.Equal("{\"benutzer\":\"anna\",\"passwort\":\"geheim\"}", handy.Gepostet("login"));
            Assert.False(File.Exists(Datei("token.txt")));

            handy.Input("OK");
            // Replacing the reply file makes the next tap succeed with the token 'tok-42'.
            handy.Datei("login.json", "{'token':'tok-42'}");
            handy.Tippe("[Anmelden]");
            handy.Zeigt("== Start ==");
            Assert.Equal("tok-42", File.ReadAllText(Datei("token.txt")));
            // After login the token is written to token.txt and appended to the layout call.
            Assert.Contains("GET layout&token=tok-42", handy.Server.Log);

            handy.Start();
            handy.Zeigt("[Abmelden]");
            handy.Tippe("[Abmelden]");
            handy.Zeigt("== Anmeldung ==");
            // Logout empties App.token, deletes token.txt and shows the login page again.
            Assert.Equal("", App.token);
            Assert.False(File.Exists(Datei("token.txt")));
        }

        [Fact]
        public void SeitendatenFuellenSeiteUndAuswahl()
        {
            using var handy = new Handy("layout.json", Seiten, "kunde.json", "{'caption':'Müller GmbH','extra1':'Berlin','details':'Großkunde','status':'aktiv','kundenname':'Hans'}");
            handy.Angemeldet();
            handy.Tippe("[Kunde]");
            // The page data fills the title from 'caption' and the label from 'extra1' and
            // 'details'. The field's 'value' names the data key 'kundenname', so it shows "Hans".
            var screen = handy.Zeigt("== Müller GmbH ==");
            Assert.Contains("Ort: Berlin / Großkunde", screen);
            Assert.Contains("✎ Hans", screen);
            Assert.Contains("[Nur aktiv]", screen);
            // A button with a 'status' is shown only when it matches the data's status 'aktiv'.
            Assert.DoesNotContain("[Nur gesperrt]", screen);

            // webservice "-" drops the selection.
            handy.Tippe("[Statisch]");
            handy.Zeigt("Auswahl: []");
        }

        [Fact]
        public void EinstellungenSpeichernUndCacheLoeschen()
        {
            using var handy = new Handy("layout.json", Seiten, "kunde.json", "{}");
            Directory.CreateDirectory(Common.ConfigPath);
            // A prepared config.txt is read when the settings page opens, so the server field
            // shows "alt".
            File.WriteAllText(Datei("config.txt"), "server=alt\n");
            handy.Angemeldet();
            handy.Tippe("[Einstellungen]");
            Assert.Equal(handy.Zeile("Server:") + 1, handy.Zeile("✎ alt"));
            handy.Schreibe("Server:", "neu");
            handy.Tippe("[Speichern]");
            handy.Zeigt("== Start ==");
            // Only 'server' is written; the empty 'farbe' field leaves no entry.
            Assert.Equal("server=neu\n", File.ReadAllText(Datei("config.txt")));

            handy.Tippe("[Kunde]");
            handy.Zeigt("[Statisch]");
            // #CONFIG# expands to "&server=neu" before the token is added. The reply is cached in
            // a file named after the call.
            Assert.Contains("GET kunde&id=7&server=neu&token=t", handy.Server.Log);
            Assert.True(File.Exists(Datei("kunde&id=7&server=neu")));

            handy.Input("back");
            handy.Tippe("[Einstellungen]");
            handy.Tippe("[Cache löschen]");
            handy.Zeigt("== Start ==");
            // Clearing the cache removes cached replies but keeps config.txt and token.txt.
            Assert.False(File.Exists(Datei("kunde&id=7&server=neu")));
            Assert.True(File.Exists(Datei("config.txt")));
            Assert.True(File.Exists(Datei("token.txt")));
        }

        [Fact]
        public void InfoUndFehlerbericht()
        {
            using var handy = new Handy("layout.json", Seiten);
            handy.Angemeldet();
            handy.Tippe("[Info]");
            var screen = handy.Zeigt("Offline-Dateien:");
            Assert.Contains("App-Verzeichnis:\n", screen.Replace("\n    ", "\n"));
            // The info page marks present folders with "(existiert)" and shows a count next to
            // files such as token.txt.
            Assert.Contains(Path.Combine(handy.Ordner, "downloads", "Dateien") + " (existiert)", screen);
            Assert.Contains("token.txt (1)", screen);

            handy.Input("back");
            handy.Tippe("[Kaputt]");
            // The type 'fieldratingX' makes the app parse "X" as a number. The format error is
            // shown on screen and sent to the server with the prefix "exeption:".
            handy.Zeigt("┌ Fehler: The input string 'X' was not in a correct format.");
            handy.ServerHat("exeption:The input string 'X'");
        }
    }
}
