/*
 * Checks controls that depend on the device. These cover camera and file pickers, barcode
 * scanning, maps with pins, images and backgrounds that switch on a timer, HTML blocks, countdown
 * and waiting pages, and downloads. Inputs such as "photo", "scan" and "camera off" supply what
 * the device would return. The assertions read posted bodies, screen text and files the app writes
 * under handy.Ordner. Some steps poll or call Ruhig before reading, because posts and downloads
 * finish after the tap returns.
 */
using System.IO;
using TelroRel;
using Xunit;

namespace Tests
{
    // Photos and files, scanning, maps, images, html and timers, downloads.
    public class GeraeteTest
    {
        /// <summary>
        /// Appends a page "ort" whose caption shows #CAPTION#, so a tapped pin or an ended timer
        /// has a page to open.
        /// </summary>
        static Handy Seiten(string seiten, params string[] files)
        {
            return Handy.Seiten(seiten + ",{'name':'ort','caption':'Ort #CAPTION#','type':'stack','controls':[]}", files);
        }

        [Fact]
        public void FotosUndBilder()
        {
            using var handy = Seiten("{'name':'start','caption':'Start','type':'stack','controls':[{'type':'button','caption':'Aufnahme','action':'aufnahme'}," +
                "{'type':'button','caption':'Vorschau','action':'vorschau'},{'type':'button','caption':'Bild','action':'bild'},{'type':'button','caption':'Upload','action':'upload'}]}," +
                "{'name':'aufnahme','caption':'Aufnahme','type':'stack','controls':[{'type':'camera','webservice':'foto','value':'800','action':'#close'}]}," +
                "{'name':'vorschau','caption':'Vorschau','type':'stack','controls':[{'type':'button','caption':'Foto','action':'#camera'}]}," +
                "{'name':'bild','caption':'Bild','type':'stack','controls':[{'type':'buttonbild','value':'alt.jpg'},{'type':'button','caption':'Speichern','webservice':'speichern'}]}," +
                "{'name':'upload','caption':'Upload','type':'stack','controls':[{'type':'buttonupload'},{'type':'buttonvideo','caption':'Video'},{'type':'buttonfile','caption':'Datei'}," +
                "{'type':'button','caption':'Senden','webservice':'senden'}]}", "foto.json", "{}", "alt.jpg", "ALT", "speichern.json", "{}", "senden.json", "{}");
            var foto = Path.Combine(handy.Ordner, "foto.jpg");
            // The camera input returns this file's content "FOTO", which is posted Base64-encoded
            // as "Rk9UTw==".
            File.WriteAllText(foto, "FOTO");
            handy.Tippe("[Aufnahme]");
            handy.Zeigt("[Kamera nimmt auf");
            handy.Input("photo " + foto);
            // The camera's action '#close' closes its page after the photo, leaving the start page
            // shown.
            handy.Zeigt("[Aufnahme]");
            Assert.Equal("{\"foto\":\"Rk9UTw==\"}", handy.Gepostet("foto"));
            handy.Tippe("[Vorschau]");
            handy.Tippe("[Foto]");
            handy.Input("photo " + foto);
            // The '#camera' button shows the taken photo on its own page instead of posting it.
            handy.Zeigt("[Bild: (Foto)]");
            handy.Input("back");

            handy.Tippe("[Bild]");
            // The image named in 'value' is fetched from the server file alt.jpg and shown from a
            // "Chat-Bilder" folder.
            handy.Zeigt("Chat-Bilder/alt.jpg]");
            handy.Tippe("[Speichern]");
            handy.ServerHat("POST speichern");
            handy.Ruhig();
            // Saving posts the image name and its content "ALT" in Base64, "QUxU".
            Assert.Equal("{\"fotoname\":\"alt.jpg\",\"foto\":\"QUxU\"}", handy.Gepostet("speichern"));
            handy.Input("back");

            handy.Tippe("[Upload]");
            // The upload button expands into picker rows for image, camera, video and document,
            // each with its own row number.
            Assert.Contains("[Bild-Auswahl]\n  5 [Kamera]\n  6 [Video-Auswahl]\n  7 [Dokument-Auswahl]", handy.Zeigt("[Datei]"));
            handy.Tippe("[Senden]");
            handy.ServerHat("POST senden");
            handy.Ruhig();
            // Nothing was picked, yet each of the three pickers still posts both a name key and a
            // data key, both empty.
            Assert.Equal("{\"fotoname\":\"\",\"foto\":\"\",\"videoname\":\"\",\"video\":\"\",\"filename\":\"\",\"file\":\"\"}", handy.Gepostet("senden"));

            handy.Input("back");
            // After a restart, "camera off" makes the camera page show an info dialog instead of
            // recording.
            handy.Start().Input("camera off");
            handy.Tippe("[Aufnahme]");
            handy.Zeigt("┌ Info: keine Kamera verfügbar");
        }

        [Fact]
        public void Scannen()
        {
            using var handy = Seiten("{'name':'start','caption':'Scannen','type':'stack','controls':[{'type':'fieldscan','name':'code','caption':'Code:','webservice':'code'}," +
                "{'type':'fieldscanfront','name':'vorn','caption':'Vorn:'},{'type':'button','caption':'Scan','name':'code3','action':'#scan'}," +
                "{'type':'field','name':'wert','caption':'Wert:','value':'abc'},{'type':'qrcode','value':'#FIELD:wert#'}]}", "code.json", "{}");
            handy.Zeigt("[QR-Code 350x350: abc]");
            // Scanning into the field that has a webservice posts at once. Its body is checked at
            // the end.
            handy.Input("scan " + handy.Zeile("[Scanner] ") + " ABC123");
            handy.ServerHat("POST code");
            handy.Input("scan " + handy.Zeile("[Scanner, Frontkamera]") + " VORN");
            // A front-camera scan writes its value into the row right under the "Vorn:" caption.
            Assert.Equal(handy.Zeile("Vorn:") + 1, handy.Zeile("✎ VORN"));
            handy.Tippe("[Scan]");
            handy.Zeigt("[Scanner: Align the barcode within the frame]");
            handy.Input("scan QR-XYZ");
            handy.Zeigt("✎ QR-XYZ");
            // The post happened before the front scan, so 'vorn' is still empty. The button named
            // 'code3' posts an empty value. The unnamed QR code is not posted.
            Assert.Equal("{\"code\":\"ABC123\",\"vorn\":\"\",\"code3\":\"\",\"wert\":\"abc\"}", handy.Gepostet("code"));
        }

        [Fact]
        public void KartenMitPins()
        {
            using var handy = Seiten("{'name':'start','caption':'Karten','type':'stack','controls':[{'type':'map120','value':'52.5,13.4','caption':'Hier'},{'type':'map','webservice':'orte','action':'ort'}]}",
                "orte.json", "[{'id':'1','caption':'Laden','details':'Hauptstr. 1','extra1':'52.52,13.40','color':'red'},{'id':'2','caption':'Lager','details':'Weg 2','extra1':'52.6,13.5'}]");
            var screen = handy.Zeigt("📍 Lager — Weg 2");
            // The expected text writes 52.5 as 52,5, with commas as decimal separators. 'map120'
            // shows 120 km around its value, while a 'map' without a value shows 51, 11 at 600 km.
            // Each pin lists its caption and details.
            Assert.Contains("[Karte: 52,5, 13,4, 120 km]\n  4   📍 Hier\n  5 [Karte: 51, 11, 600 km]\n  6   📍 Laden — Hauptstr. 1", screen);
            handy.Tippe("📍 Lager");
            // Tapping a pin opens the map's action page with the pin's caption.
            handy.Zeigt("== Ort Lager ==");
        }

        [Fact]
        public void BilderHtmlUndTimer()
        {
            using var handy = Seiten("{'name':'start','caption':'Bilder','type':'stack','controls':[{'type':'image','value':'zoom.png','config':{'sekunden':'1'}}," +
                "{'type':'backgroundimages','value':'h1.png,h2.png','config':{'sekunden':'1'}},{'type':'html','caption':'<b>Fett</b> und normal'}," +
                "{'type':'html','caption':'https://example.org/seite'},{'type':'html','webservice':'htmltext'},{'type':'button','caption':'Timer','action':'timer'}," +
                "{'type':'button','caption':'Warten','action':'warten'}]},{'name':'timer','caption':'Timer','type':'stack','controls':[{'type':'auto','caption':'Weiter in #SEKUNDEN# s','value':'2','action':'ort'}]}," +
                "{'name':'warten','caption':'Warten','type':'stack','controls':[{'type':'waiting','action':'ort'}]}," +
                "{'name':'hinten','caption':'Hinten','type':'stack','controls':[{'type':'backgroundimage','value':'fest.png'}]}", "htmltext.json", "<i>Vom Server</i>");
            var screen = handy.Zeigt("[Web: Vom Server]");
            // HTML captions are shown with their tags removed, and a caption that is a web address
            // is shown as that address. An html control with a webservice shows the text of its
            // reply.
            Assert.Contains("[Web: Fett und normal]", screen);
            Assert.Contains("[Web: https://example.org/seite]", screen);
            handy.Zeigt("[Bild: zoom.png ×1,3]");
            handy.Zeigt("[Hintergrund: h1.png]");
            // With 'sekunden' set to 1, the background switches from h1.png to h2.png.
            handy.Zeigt("[Hintergrund: h2.png]");
            handy.Tippe("[Timer]");
            handy.Zeigt("Weiter in 2 s");
            handy.Zeigt("Weiter in 1 s");
            // The countdown starts at 'value' 2 and shows each second through #SEKUNDEN#. It then
            // opens the action page.
            handy.Zeigt("== Ort  ==");
            handy.Input("back");
            handy.Input("back");
            handy.Tippe("[Warten]");
            handy.Zeigt("== Ort  ==");
        }

        [Fact]
        public void DateiHerunterladen()
        {
            using var handy = Seiten("{'name':'start','caption':'Start','type':'stack','controls':[{'type':'button','caption':'Datei','action':'#openfile:datei&file=../../bericht.pdf&type=pdf'}]}",
                "datei.json", "PDF");
            handy.Tippe("[Datei]");
            var datei = Path.Combine(handy.Ordner, "downloads", "Dateien", "bericht.pdf");
            // The download is written after the tap returns, so this polls up to 100 times 30 ms,
            // about three seconds.
            for (int i = 0; i < 100 && !File.Exists(datei); i++) System.Threading.Thread.Sleep(30);
            handy.Ruhig();
            // The file lands as bericht.pdf directly under downloads/Dateien, without the "../../"
            // of the action.
            Assert.Equal("PDF", File.ReadAllText(datei));
        }
    }
}
