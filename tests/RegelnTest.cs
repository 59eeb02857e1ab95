/*
 * Pins down how placeholders are filled from a selected item and the token, how settings lines
 * become encoded query text, and how Common.Parse consumes a string piece by piece.
 */
using TelroRel;
using Xunit;

namespace Tests
{
    // The rules that the placeholders, settings and calls rest on.
    public class RegelnTest
    {
        [Fact]
        public void PlatzhalterDerAuswahl()
        {
            App.token = "tok";
            var auswahl = new ListItem { id = "7", caption = "Müller", extra5 = "x" };
            Assert.Equal("7/Müller//x/tok", MainPage.Replace("#ID#/#CAPTION#/#DETAILS#/#EXTRA5#/#TOKEN#", auswahl));
            // With no selection, #ID# becomes empty but #FIELD:a# stays as written.
            Assert.Equal("/-#FIELD:a#", MainPage.Replace("#ID#/-#FIELD:a#", null));
            Assert.Equal("", MainPage.Replace(null, auswahl));
        }

        [Fact]
        public void EinstellungenAlsZeilenUndImWebservice()
        {
            // Each line splits at its first '=', so "server=a=b" keeps "a=b"; a line without '='
            // is dropped, and "\r\n" and "\n" both end lines.
            var ini = new Ini("server=a=b\r\nkaputt\nname=Hans Müller\n");
            Assert.Equal("a=b", ini.data["server"]);
            Assert.False(ini.data.ContainsKey("kaputt"));
            // Each pair gets a leading '&', and values are percent-encoded as UTF-8, so ü becomes
            // %C3%BC.
            Assert.Equal("&server=a%3Db&name=Hans%20M%C3%BCller", ini.Text());
            App.token = "t t";
            Config.Url = "http://127.0.0.1:1/";
            // The token is appended last as &token=, and '#' is kept as %23 rather than becoming a
            // fragment.
            Assert.Equal("http://127.0.0.1:1/?action=liste&suche=Hans%20M%C3%BCller%23&server=a%3Db&name=Hans%20M%C3%BCller&token=t%20t",
                Common.GetUri("action=liste&suche=Hans Müller#" + ini.Text()).AbsoluteUri);
        }

        [Fact]
        public void ParseTeiltAmTrenner()
        {
            var s = "a&file=b&type=c";
            Assert.Equal("a", Common.Parse(ref s, "&file="));
            Assert.Equal("b", Common.Parse(ref s, "&type="));
            // "&" is no longer in the rest, so Parse returns the whole remainder and leaves s
            // empty.
            Assert.Equal("c", Common.Parse(ref s, "&"));
            Assert.Equal("", s);
        }
    }
}
