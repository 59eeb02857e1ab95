/*
 * Lists the layout's menu entries in the flyout and opens the page an entry names. MainPage hands
 * over the entries through SetEntries. RefreshBadges and SetStartBadge change only the badge
 * texts, then pass the same entries to SetEntries again, because ListItem doesn't report badge
 * changes.
 */
using System.Collections.Generic;
using Newtonsoft.Json;
using Xamarin.Forms;

namespace TelroRel
{
    // The flyout: the layout's menu entries (caption, icon, badge); a tap opens the entry's page.
    public class MenuPage : ContentPage
    {
        MainPage main;
        ListView list;
        List<ListItem> entries = new List<ListItem>();

        public MenuPage(MainPage mainPage)
        {
            main = mainPage;
            Title = "Menü";
            BackgroundColor = AppColors.Back;
            list = new ListView { BackgroundColor = AppColors.Back };
            list.ItemTemplate = new DataTemplate(() =>
            {
                // Three columns: a 40-wide icon tinted in the text colour, the caption, and a
                // 30-wide column holding a badge of size 20.
                var grid = new Grid { Padding = new Thickness(10, 5) };
                grid.ColumnDefinitions.Add(new ColumnDefinition { Width = 40 });
                grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Star });
                grid.ColumnDefinitions.Add(new ColumnDefinition { Width = 30 });
                var image = new TintedImage { TintColor = AppColors.Text, HeightRequest = 30 };
                image.SetBinding(Image.SourceProperty, "icon");
                var caption = new Label { TextColor = AppColors.Text, VerticalOptions = LayoutOptions.Center };
                caption.SetBinding(Label.TextProperty, "caption");
                Common.SetFont(caption);
                var badge = new Badge(20, 10, AppColors.BadgeColor);
                badge.SetBinding(Badge.TextProperty, "badge");
                grid.Children.Add(image, 0, 0);
                grid.Children.Add(caption, 1, 0);
                grid.Children.Add(badge, 2, 0);
                return new ViewCell { View = grid };
            });
            list.ItemTapped += (sender, e) =>
            {
                var entry = e.Item as ListItem;
                // An action with no registered page, null included, shows the alert instead of
                // navigating.
                var item = Common.GetPage(entry.action);
                if (item != null) main.ShowPage(item);
                else DisplayAlert("Fehler", "Seite " + entry.action + " nicht gefunden", "OK");
            };
            Content = list;
        }

        public void SetEntries(List<ListItem> menu)
        {
            entries = menu ?? new List<ListItem>();
            // Setting null first makes the next assignment a real change even when it is the same
            // list, so the cells are rebuilt with the current badges.
            list.ItemsSource = null;
            list.ItemsSource = entries;
        }

        // Takes the entries' badges from the layout the server sends now.
        public void RefreshBadges()
        {
            // The reply isn't stored, so the saved copy of the layout keeps its older badges. A
            // failure is ignored.
            Common.CallWebservice("layout", (result) =>
            {
                var menu = JsonConvert.DeserializeObject<MainPage.Layout>(result).menu;
                if (menu == null) return;
                foreach (var entry in entries)
                    foreach (var neu in menu)
                        if (neu.action == entry.action) entry.badge = neu.badge;
                SetEntries(entries);
            }, null);
        }

        // Shows n at the start page's entry; 0 clears it.
        public void SetStartBadge(int n)
        {
            foreach (var entry in entries)
                if (entry.action == "start") entry.badge = n > 0 ? n.ToString() : "";
            SetEntries(entries);
        }
    }
}
