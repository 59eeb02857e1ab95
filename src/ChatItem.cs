using System;
using System.IO;
using Xamarin.Forms;

namespace TelroRel
{
    // A row of the chat: Typ "" a date line, "l" or "r" a message, "i" an image, "b" a button.
    public class ChatItem
    {
        public string id { get; set; }
        public string Typ { get; set; }
        public FormattedString Text { get; set; }
        public string Vor { get; set; }
        public ListItem Item { get; set; }
        public Color Color { get; set; }
        public Image Image { get; set; }
        public Uri FullUrl { get; set; }
        public string ButtonText { get; set; }
        public Command Command { get; set; }
    }

    // A piece of a chat message's text; Link is set for a link.
    public class StringSection
    {
        public string Text { get; set; }
        public string Link { get; set; }

        public StringSection(string text, string link = null)
        {
            Text = text;
            Link = link;
        }
    }

    // A file picked by the user.
    public class FileSelection
    {
        public string filename;
        public Stream stream;
    }
}
