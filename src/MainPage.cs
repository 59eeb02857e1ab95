/*
 * Acts as the app's shell: the flyout holds the menu, and the detail area shows whichever page the
 * layout names. On start it shows a spinner and asks the server for the layout. That reply, or the
 * stored copy when the server fails, registers the pages, the static tabs and the menu entries,
 * and then the login or start page appears. Pages are built from PageItem descriptions through
 * CreatePage, with captions filled in by Replace from the row that led to them.
 */
using System.Collections.Generic;
using System.IO;
using Newtonsoft.Json;
using Xamarin.Forms;

namespace TelroRel
{
    public class MainPage : FlyoutPage
    {
        public MenuPage menu;
        public Ini configuration;
        // The names of the pages shown as tabs of the start page, in that order.
        public List<string> statictabs;
        public TabbedPage statictab;

        // The reply of the webservice "layout".
        public class Layout
        {
            /// <summary>
            /// JSON fields that are missing stay null. SetEntries copes with a null menu, and a
            /// null statictabs means no tabs.
            /// </summary>
            public List<PageItem> pages;
            public List<ListItem> menu;
            public List<string> statictabs;
        }

        public MainPage()
        {
            configuration = new Ini(Common.Read("config.txt"));
            menu = new MenuPage(this);
            Flyout = menu;
            Detail = new NavigationPage(new ContentPage { Title = "TelroRel", Content = new ActivityIndicator { IsRunning = true, Color = AppColors.Waiting } });
            LoadLayout();
        }

        public void LoadLayout()
        {
            Common.CallWebservice("layout", ShowLayout,
                (result) =>
                {
                    DisplayAlert("Fehler", result, "OK");
                    // Without the server the stored copy of the last layout is shown.
                    var copy = Common.Read("layout");
                    if (copy != "") ShowLayout(copy);
                }, true);
        }

        private void ShowLayout(string json)
        {
            var layout = JsonConvert.DeserializeObject<Layout>(json);
            Common.SetPages(layout.pages);
            statictabs = layout.statictabs;
            menu.SetEntries(layout.menu);
            // The login page is shown only when the token is empty and the layout contains one;
            // otherwise the start page is shown.
            ShowPage(Common.GetPage(App.token == "" && Common.GetPage("login") != null ? "login" : "start"));
        }

        // Shows the page in Detail; the start page with static tabs shows them.
        public void ShowPage(PageItem item)
        {
            Page root;
            if (item.name == "start" && statictabs != null && statictabs.Count > 0)
            {
                statictab = new TabbedPage { Title = Replace(item.caption, null) };
                // Each tab is built from the page of that name, in the order the layout lists
                // them.
                foreach (var name in statictabs) statictab.Children.Add(CreatePage(Common.GetPage(name), null, null, null, 0));
                root = statictab;
            }
            else root = CreatePage(item, null, null, null, 0);
            // A new NavigationPage is created each time, so the back stack of the previous page is
            // dropped.
            Detail = new NavigationPage(root);
            // Closes the flyout after a choice from the menu.
            IsPresented = false;
        }

        public Page CreatePage(PageItem item, LayoutPage parent, ListItem auswahl, object tag, long accountid)
        {
            // Only the type "carousel" gives a CarouselPage; any other type gives a ContentPage.
            Page page = item.type == "carousel" ? (Page)new CarouselPage() : new ContentPage();
            page.Title = Replace(item.caption, auswahl);
            new LayoutPage(page, item, this, parent, auswahl, accountid);
            return page;
        }

        // Fills #ID#, #CAPTION#, ... (each field of ListItem) from the selection, and #TOKEN#.
        public static string Replace(string txt, ListItem auswahl)
        {
            if (txt == null) return "";
            // Text without "#" is returned untouched, which skips the reflection.
            if (!txt.Contains("#")) return txt;
            // Example: "Kunde #CAPTION# (#ID#)" with caption "Meier" and id "7" gives "Kunde Meier
            // (7)". Without a selection, every such placeholder becomes "". Only string properties
            // count, upper-cased, as in #EXTRA1#.
            foreach (var field in typeof(ListItem).GetProperties())
            {
                if (field.PropertyType != typeof(string)) continue;
                var value = auswahl == null ? null : field.GetValue(auswahl) as string;
                txt = txt.Replace("#" + field.Name.ToUpper() + "#", value ?? "");
            }
            return txt.Replace("#TOKEN#", App.token);
        }

        public void Logout()
        {
            App.token = "";
            // File.Delete doesn't throw when the token file is already gone.
            File.Delete(Path.Combine(Common.ConfigPath, "token.txt"));
            // Because the token is now empty, the reloaded layout shows the login page if it has
            // one.
            LoadLayout();
        }

        public void Exit()
        {
            Application.Current.Quit();
        }

        // Deletes the stored copies of replies and the downloads; token and settings stay.
        public void CacheLoeschen()
        {
            var keep = new List<string> { "token.txt", "config.txt", "pushtoken.txt" };
            // Only files directly in the data folder are deleted, among them stored reply copies
            // such as "layout"; subfolders are left alone.
            if (Directory.Exists(Common.ConfigPath))
                foreach (var f in Directory.GetFiles(Common.ConfigPath))
                    if (!keep.Contains(Path.GetFileName(f))) File.Delete(f);
            var dep = DependencyService.Get<ITelroRel>();
            foreach (var folder in new[] { "Dateien", "Chat-Bilder", "Bildergalerie", "Icons" })
                foreach (var f in Directory.GetFiles(dep.GetDownloadPath(folder))) File.Delete(f);
        }
    }
}
