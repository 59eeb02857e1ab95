/*
 * Describes one list row or menu entry as it arrives in the server's JSON, plus colours and a
 * selection state that the app works out itself. Templates bind these properties by name, and
 * MainPage.Replace fills every string property into #NAME# placeholders. Only selectedcolor
 * notifies bindings when it changes. After any other property changes, the list must be given its
 * items again to show it, as MenuPage.SetEntries does.
 */
using System.Collections.Generic;
using System.ComponentModel;
using Xamarin.Forms;

namespace TelroRel
{
    // A row of a list from the server; the templates bind its properties by name.
    public class ListItem : INotifyPropertyChanged
    {
        /// <summary>
        /// Sent as the command parameter when a templated bubble, image or card is tapped.
        /// </summary>
        public string id { get; set; }
        public string caption { get; set; }
        public string details { get; set; }
        public string status { get; set; }
        public string link { get; set; }
        public string html { get; set; }
        public string dial { get; set; }
        /// <summary>
        /// For menu entries, this is the name of the page to open; "start" marks the start page's
        /// entry.
        /// </summary>
        public string action { get; set; }
        public string color { get; set; }
        public string icon { get; set; }
        /// <summary>
        /// Shown by Badge, which hides itself while this is null or empty.
        /// </summary>
        public string badge { get; set; }
        public string extra1 { get; set; }
        public string extra2 { get; set; }
        public string extra3 { get; set; }
        public string extra4 { get; set; }
        public string extra5 { get; set; }
        public List<ControlItem> controls { get; set; }
        public string swipecaption1 { get; set; }
        public string swipecaption2 { get; set; }
        public string swipecaption3 { get; set; }
        public string swipecommand1 { get; set; }
        public string swipecommand2 { get; set; }
        public string swipecommand3 { get; set; }
        public bool swipevisible1 { get; set; }
        public bool swipevisible2 { get; set; }
        public bool swipevisible3 { get; set; }
        public string swipecolor1 { get; set; }
        public string swipecolor2 { get; set; }
        public string swipecolor3 { get; set; }

        // Set by the list from color and swipecolor1-3.
        public Color captioncolor { get; set; }
        public Color detailscolor { get; set; }
        public Color backgroundcolor { get; set; }
        public Color tintcolor { get; set; }
        public Color swipecolor1c { get; set; }
        public Color swipecolor2c { get; set; }
        public Color swipecolor3c { get; set; }

        private Color _selectedcolor;
        // Changes when the row is tapped, so the row's background follows it.
        public Color selectedcolor
        {
            get { return _selectedcolor; }
            set
            {
                _selectedcolor = value;
                // Raised on every set, even when the colour hasn't changed.
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(selectedcolor)));
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;

        // A picker shows its items by their caption.
        public override string ToString()
        {
            return caption;
        }
    }
}
