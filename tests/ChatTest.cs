/*
 * Tests of the chat page. Chat builds pages from JSON: a start page whose chat control is fed by
 * the nachrichten service, and a send page whose two fields start from #EXTRA4# and #EXTRA5# and
 * whose button calls senden and then #refreshchat. It passes extra files as name and content
 * pairs, with the message list last as nachrichten.json. Each test drives the screen by the text
 * of its lines, then checks what is shown, the files written and what the server logged or was
 * posted.
 */
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using TelroRel;
using Xunit;

namespace Tests
{
    // The chat.
    public class ChatTest
    {
        /// <summary>
        /// Four messages over two days. The tests expect link 'l' to be drawn with « and 'r' with
        /// ». Message 3 holds a #BILD: picture before its text. Message 4 carries a button that
        /// calls einladungannehmen&amp;id=4.
        /// </summary>
        const string Nachrichten = "[{'id':'1','caption':'13.12.2026 10:00 Hans','details':'Siehe https://example.org/x und <A href=\\'https://example.org/y\\'>Link</A>','link':'l','status':''}," +
            "{'id':'2','caption':'13.12.2026 10:05 Ich','details':'Gut','link':'r','status':'D'}," +
            "{'id':'3','caption':'14.12.2026 08:00 Hans','details':'#BILD:foto.jpg|Ein Bild','link':'lu','status':'D'}," +
            "{'id':'4','caption':'14.12.2026 08:30 Eva','details':'Einladung','link':'l','status':'','controls':[{'type':'button','caption':'Annehmen','webservice':'einladungannehmen&id=4'}]}]";

        static Handy Chat(string typ, string nachrichten, params string[] files)
        {
            return Handy.Seiten("{'name':'start','caption':'Chat','type':'stack','controls':[{'type':'" + typ + "','webservice':'nachrichten'}," +
                "{'type':'button','caption':'Schreiben','action':'messagessend'}]},{'name':'messagessend','caption':'Senden','type':'stack','controls':[" +
                "{'type':'field','name':'text','caption':'Text:','value':'#EXTRA4#'},{'type':'field','name':'bild','caption':'Bild:','value':'#EXTRA5#'}," +
                "{'type':'button','caption':'Senden','webservice':'senden','action':'#refreshchat'}]}", files.Append("nachrichten.json").Append(nachrichten).ToArray());
        }

        [Fact]
        public void NachrichtenMitDatumSeiteLinksUndBild()
        {
            using var handy = Chat("chat", Nachrichten, "foto.jpg", "JPEG", "einladungannehmen.json", "{'ok':'angenommen'}");
            // The ⇒ mark is what Screen gives the row the list was last scrolled to. So the chat
            // scrolls to message 3, the 'lu' one, whose row shows its time with "- NEUE
            // NACHRICHT!" and its text after the #BILD part.
            var screen = handy.Zeigt("⇒ « 08:00 Hans - NEUE NACHRICHT!\n    Ein Bild");
            // Each day gets a "• date" row before its first message. The plain URL and the anchor
            // each get their own ↗ line, and the anchor's text "Link" stands in the message text
            // in place of the tag.
            Assert.Matches("• 13.12.2026\n.*• « 10:00 Hans\n    Siehe https://example.org/x und Link\n.*↗ https://example.org/x\n.*↗ Link\n.*• » 10:05 Ich\n    Gut\n.*• 14.12.2026\n", screen);
            // The picture of message 3 is fetched from the server's foto.jpg and stored with a
            // .nomedia file beside it.
            var bild = Path.Combine(handy.Ordner, "downloads", "Chat-Bilder");
            Assert.Equal("JPEG", File.ReadAllText(Path.Combine(bild, "foto.jpg")));
            Assert.True(File.Exists(Path.Combine(bild, ".nomedia")));
            handy.Tippe("↗ Link");
            handy.Zeigt("» Browser öffnet: https://example.org/y");
            handy.Tippe("[Annehmen]");
            handy.Zeigt("┌ Hinweis: angenommen");
        }

        [Fact]
        public void AeltereLaden()
        {
            using var handy = Chat("chat2", "[{'id':'1','caption':'14.12.2026 08:00 A','details':'eins','link':'l','status':''},{'id':'2','caption':'14.12.2026 08:01 A','details':'zwei','link':'l','status':''}," +
                "{'id':'3','caption':'14.12.2026 08:02 A','details':'drei','link':'l','status':''},{'id':'4','caption':'14.12.2026 08:03 A','details':'vier','link':'l','status':''}," +
                "{'id':'5','caption':'14.12.2026 08:04 A','details':'fünf','link':'l','status':''}]", "senden.json", "[{'id':'9','caption':'14.12.2026 09:00 Ich','details':'Neu','link':'r','status':''}]");
            // With five messages, only the last ones are shown at first, so "drei" is absent.
            Assert.DoesNotContain("drei", handy.Zeigt("vier"));
            // The button counts the messages not yet shown: 3 of 5, then 1, and after the last
            // load the button is gone.
            handy.Tippe("[ältere laden (3)]");
            handy.Tippe("[ältere laden (1)]");
            var screen = handy.Zeigt("eins");
            Assert.DoesNotContain("ältere laden", screen);
            // All five messages fall on one day, so only one date row may appear.
            Assert.Single(Regex.Matches(screen, "14.12.2026"));
            // A message sent after loading older ones is appended at the end.
            handy.Tippe("[Schreiben]");
            handy.Tippe("[Senden]");
            Assert.Matches("eins[\\s\\S]*fünf[\\s\\S]*Neu", handy.Zeigt("Neu"));
        }

        [Fact]
        public void AktionenEinerNachrichtUndSenden()
        {
            using var handy = Chat("chat", Nachrichten, "foto.jpg", "JPEG", "senden.json", "[{'id':'9','caption':'14.12.2026 09:00 Ich','details':'Neu','link':'r','status':''}]");
            // Tapping a message row opens a choice of its actions, and Input picks a choice by its
            // text.
            handy.Tippe("« 08:00 Hans");
            handy.Input("Bild öffnen");
            handy.Zeigt("» Browser öffnet: " + handy.Server.Url + "bilder/foto.jpg");
            handy.Tippe("« 10:00 Hans");
            // A message from someone else offers forwarding but no delete.
            Assert.DoesNotContain("löschen", handy.Zeigt("│ [Nachricht weiterleiten]"));
            handy.Input("Abbrechen");
            handy.Tippe("» 10:05 Ich");
            handy.Input("Nachricht löschen");
            handy.Zeigt("┌ Nachricht löschen: Wirklich löschen?");
            handy.Input("Ja");
            // The delete call carries the id of message 2 and the token.
            handy.ServerHat("GET deletechatmessage&id=2&token=t");
            Assert.DoesNotContain("10:05 Ich", handy.Screen);

            handy.Tippe("« 08:00 Hans");
            handy.Input("Nachricht ohne Bild weiterleiten");
            // Forwarding without the picture fills the Text: field with the message text.
            Assert.Equal(handy.Zeile("Text:") + 1, handy.Zeile("✎ Ein Bild"));
            handy.Input("back");
            handy.Tippe("« 08:00 Hans");
            handy.Input("Bild weiterleiten");
            Assert.Equal(handy.Zeile("Bild:") + 1, handy.Zeile("✎ foto.jpg"));
            handy.Tippe("[Senden]");
            handy.Zeigt("• » 09:00 Ich\n    Neu");
            // The post holds both fields by name. Text is empty because only the picture was
            // forwarded.
            Assert.Equal("{\"text\":\"\",\"bild\":\"foto.jpg\"}", handy.Gepostet("senden"));


            // An ERROR reply shows a Fehler alert, and its ACTION:#close leaves the send page, so
            // the screen is back on Chat.
            handy.Datei("senden.json", "ERROR:Zu lang|ACTION:#close");
            handy.Tippe("[Schreiben]");
            handy.Tippe("[Senden]");
            Assert.Contains("== Chat ==", handy.Zeigt("┌ Fehler: Zu lang"));
        }
    }
}
