// Part of the phone platform stand-in: the screen, drawn as numbered text lines of the page on screen
// (title, tabs, toolbar items, each visible view with its text or value, list rows, the open alert).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.RegularExpressions;
using Plugin.Badge;
using Plugin.Badge.Abstractions;
using Xamarin.Forms;
using Xamarin.Forms.Internals;
using Xamarin.Forms.Maps;
using ZXing.Net.Mobile.Forms;

namespace Headless
{
    public partial class Phone
    {
        // A line of the screen and what a tap on it reaches.
        public class Line
        {
            public string Text;
            public object Target;
        }

        public record Row(ListView List, int Index, Cell Cell, View View);
        public record SpanTap(Span Span, Label Label);
        public record TabChoice(TabbedPage Tabs, Page Page);
        public record DialogChoice(object Dialog, string Button);

        List<Line> lines = new List<Line>();
        readonly ConditionalWeakTable<object, View> itemViews = new ConditionalWeakTable<object, View>();
        // The row each list was last scrolled to.
        readonly ConditionalWeakTable<ListView, object> scrolledTo = new ConditionalWeakTable<ListView, object>();

        // The screen as text, each line numbered.
        public string Screen()
        {
            return Invoke(() =>
            {
                Draw();
                var sb = new StringBuilder();
                for (int i = 0; i < lines.Count; i++)
                    sb.AppendLine($"{i + 1,3} " + lines[i].Text.Replace("\n", "\n    "));
                return sb.ToString();
            });
        }

        // The number of the first line holding the text, or 0.
        public int Find(string text)
        {
            return Invoke(() =>
            {
                Draw();
                var i = lines.FindIndex(l => l.Text.Contains(text));
                return i + 1;
            });
        }

        void Add(string text, object target = null)
        {
            lines.Add(new Line { Text = text, Target = target });
        }

        void Draw()
        {
            lines = new List<Line>();
            foreach (var n in Notices) Add("» " + n);
            Notices.Clear();
            if (CrossBadge.Current.Count > 0) Add("App-Symbol mit Badge " + CrossBadge.Current.Count);
            var pages = ShownPages();
            if (pages.Count == 0)
            {
                Add("(kein Bildschirm)");
                return;
            }
            if (pages[0] is FlyoutPage flyout && !flyout.IsPresented) Add("[≡ Menü]", "menu");
            var nav = pages.OfType<NavigationPage>().LastOrDefault();
            if (nav != null && nav.Navigation.NavigationStack.Count > 1) Add("[< zurück]", "back");
            var leaf = pages[pages.Count - 1];
            var title = pages.Select(p => p.Title).LastOrDefault(t => !string.IsNullOrEmpty(t));
            Add("== " + title + " ==");
            foreach (var tabs in pages.OfType<TabbedPage>())
                foreach (var child in tabs.Children)
                {
                    var badge = TabBadge.GetBadgeText(child);
                    Add((child == tabs.CurrentPage ? "▸ Tab " : "  Tab ") + child.Title + (string.IsNullOrEmpty(badge) ? "" : " (" + badge + ")"), new TabChoice(tabs, child));
                }
            foreach (var carousel in pages.OfType<CarouselPage>())
                Add("Seite " + (carousel.Children.IndexOf(carousel.CurrentPage) + 1) + " von " + carousel.Children.Count + " (next, prev)");
            foreach (var page in pages)
                foreach (var item in page.ToolbarItems)
                    Add("[" + item.Text + "]" + (item.Order == ToolbarItemOrder.Secondary ? " ⋮" : ""), item);
            if (leaf.BackgroundImageSource != null) Add("[Hintergrund: " + Source(leaf.BackgroundImageSource) + "]");
            if (leaf is ZXingScannerPage scanner) Add("[Scanner: " + scanner.DefaultOverlayTopText + "] (scan N text)", scanner);
            if (leaf is ContentPage content) Draw(content.Content, 0);
            if (Camera.Waiting) Add("[Kamera nimmt auf: photo DATEI, back bricht ab]");
            if (Dialogs.Count > 0) DrawDialog(Dialogs[Dialogs.Count - 1]);
        }

        void DrawDialog(object dialog)
        {
            if (Dialogs.Count > 1) Add("(" + (Dialogs.Count - 1) + " weitere Meldung(en) dahinter)");
            if (dialog is AlertArguments alert)
            {
                Add("┌ " + alert.Title + ": " + alert.Message);
                if (alert.Accept != null) Add("│ [" + alert.Accept + "]", new DialogChoice(alert, alert.Accept));
                if (alert.Cancel != null) Add("│ [" + alert.Cancel + "]", new DialogChoice(alert, alert.Cancel));
            }
            if (dialog is ActionSheetArguments sheet)
            {
                Add("┌ " + sheet.Title);
                if (sheet.Destruction != null) Add("│ [" + sheet.Destruction + "]", new DialogChoice(sheet, sheet.Destruction));
                foreach (var b in sheet.Buttons) Add("│ [" + b + "]", new DialogChoice(sheet, b));
                if (sheet.Cancel != null) Add("│ [" + sheet.Cancel + "]", new DialogChoice(sheet, sheet.Cancel));
            }
        }

        static IEnumerable<Element> Kids(Element e)
        {
            switch (e)
            {
                case ScrollView s: return new Element[] { s.Content };
                case ContentView c: return new Element[] { c.Content };
                case Layout<View> l: return l.Children;
                default: return new Element[0];
            }
        }

        static bool Visible(Element e)
        {
            return e != null && (!(e is VisualElement v) || v.IsVisible);
        }

        static bool Tappable(Element e)
        {
            return e is View v && v.GestureRecognizers.OfType<TapGestureRecognizer>().Any();
        }

        static bool Input(Element e)
        {
            return e is Button || e is ImageButton || e is InputView || e is Picker || e is DatePicker || e is RadioButton || e is Switch
                || e is Map || e is ZXingScannerView || e is ListView || e is TableView || e is CarouselView;
        }

        static string Source(ImageSource source)
        {
            switch (source)
            {
                case UriImageSource u: return u.Uri?.ToString();
                case FileImageSource f: return f.File;
                case StreamImageSource _: return "(Foto)";
                default: return "";
            }
        }

        static string LabelText(Label label)
        {
            return label.FormattedText != null ? string.Concat(label.FormattedText.Spans.Select(s => s.Text)) : label.Text ?? "";
        }

        // The texts of the view and its descendants that take no input.
        static string Texts(Element e)
        {
            if (!Visible(e)) return "";
            var own = "";
            if (e is Label label) own = LabelText(label);
            else if (e is Image image && !(e is ZXingBarcodeImageView) && image.Source != null && Source(image.Source) != "") own = "[Bild: " + Source(image.Source) + "]";
            var parts = new List<string>();
            if (own != "") parts.Add(own);
            foreach (var kid in Kids(e))
                if (!Input(kid))
                {
                    var t = Texts(kid);
                    if (t != "") parts.Add(t);
                }
            return string.Join(" | ", parts);
        }

        // A row or card: one line of its texts, then a line for each part of it that takes input.
        void DrawCompound(View view, string prefix, object target, int depth)
        {
            if (Input(view))
            {
                Draw(view, depth + 1);
                return;
            }
            var text = Texts(view);
            if (text != "") Add(prefix + text, target);
            DrawInputs(view, depth + 1, true);
        }

        void DrawInputs(Element e, int depth, bool root)
        {
            if (!Visible(e)) return;
            var pad = new string(' ', depth * 2);
            if (!root && Input(e))
            {
                Draw(e, depth);
                return;
            }
            if (!root && Tappable(e)) Add(pad + "↗ " + Texts(e), e);
            if (e is Label label) DrawLinks(label, pad);
            if (e is SwipeView swipe) DrawSwipeItems(swipe, pad);
            foreach (var kid in Kids(e)) DrawInputs(kid, depth, false);
        }

        void DrawSwipeItems(SwipeView swipe, string pad)
        {
            // Only the right swipe items that are views are drawn. Left, top and bottom items and
            // plain SwipeItems get no line, though the platform shows them when the view is
            // swiped.
            foreach (var item in swipe.RightItems.OfType<SwipeItemView>())
                if (item.IsVisible) Add(pad + "  ⇠ " + Texts(item), item);
        }

        void DrawLinks(Label label, string pad)
        {
            if (label.FormattedText == null) return;
            foreach (var span in label.FormattedText.Spans)
                if (span.GestureRecognizers.Count > 0) Add(pad + "  ↗ " + span.Text, new SpanTap(span, label));
        }

        void Draw(Element e, int depth)
        {
            if (!Visible(e)) return;
            var pad = new string(' ', depth * 2);
            switch (e)
            {
                case ListView list:
                    if (!list.IsPlatformEnabled)
                    {
                        list.ScrollToRequested += (sender, args) => scrolledTo.AddOrUpdate(list, ((ITemplatedItemsListScrollToRequestedEventArgs)args).Item);
                        list.IsPlatformEnabled = true;
                    }
                    scrolledTo.TryGetValue(list, out var scrolled);
                    var cells = list.TemplatedItems;
                    if (cells.Count == 0 && list.ItemsSource != null) Add(pad + "(Liste leer)");
                    for (int i = 0; i < cells.Count; i++)
                    {
                        var cell = cells[i];
                        var mark = cell.BindingContext == scrolled ? "⇒ " : "• ";
                        // Only ViewCell and TextCell rows are drawn. An ImageCell, being a
                        // TextCell, shows its texts without its image, and other cells get no
                        // line, unlike the platform.
                        if (cell is ViewCell vc) DrawCompound(vc.View, pad + mark + Side(vc.View), new Row(list, i, cell, vc.View), depth);
                        else if (cell is TextCell tc) Add(pad + "• " + tc.Text + " | " + tc.Detail, new Row(list, i, cell, null));
                    }
                    return;
                case TableView table:
                    foreach (var section in table.Root)
                        foreach (var cell in section)
                        {
                            // Only SwitchCell and ViewCell rows of a table are drawn. TextCell and
                            // EntryCell rows, which the platform shows, get no line here.
                            if (cell is SwitchCell sc) Add(pad + (sc.On ? "[x] " : "[ ] ") + sc.Text, sc);
                            else if (cell is ViewCell vc) Draw(vc.View, depth);
                        }
                    return;
                case CarouselView carousel:
                    // Every item of the carousel is drawn at once, where the platform shows the
                    // current item in view.
                    var items = carousel.ItemsSource?.Cast<object>().ToList() ?? new List<object>();
                    if (items.Count == 0 && carousel.EmptyView is View empty) Draw(empty, depth);
                    foreach (var item in items) DrawCompound(ItemView(carousel, item), pad + "▭ ", ItemView(carousel, item), depth);
                    return;
                case IndicatorView indicator:
                    if (indicator.Count > 1) Add(pad + string.Concat(Enumerable.Range(0, indicator.Count).Select(i => i == indicator.Position ? "●" : "○")));
                    return;
                case Map map:
                    // Only the center, radius and pins of the map are drawn, not the map itself.
                    var region = map.VisibleRegion;
                    Add(pad + "[Karte" + (region == null ? "" : ": " + region.Center.Latitude + ", " + region.Center.Longitude + ", " + region.Radius.Kilometers + " km") + "]");
                    foreach (var pin in map.Pins) Add(pad + "  📍 " + pin.Label + (string.IsNullOrEmpty(pin.Address) ? "" : " — " + pin.Address), pin);
                    return;
                case ZXingScannerView scanner:
                    Add(pad + "[Scanner" + (scanner.Options.UseFrontCameraIfAvailable ? ", Frontkamera" : "") + (scanner.IsScanning ? "" : ", aus") + "] (scan N text)", scanner);
                    return;
                case ZXingBarcodeImageView qr:
                    // An empty code is drawn as an empty image.
                    var matrix = string.IsNullOrEmpty(qr.BarcodeValue) ? null : qr.Encode();
                    Add(pad + "[QR-Code" + (matrix == null ? "" : " " + matrix.Width + "x" + matrix.Height) + ": " + qr.BarcodeValue + "]");
                    return;
                case SwipeView swipe:
                    Draw(swipe.Content, depth);
                    DrawSwipeItems(swipe, pad);
                    return;
                case RefreshView refresh:
                    Add(pad + "[↻ aktualisieren]", refresh);
                    Draw(refresh.Content, depth);
                    return;
                case Label label:
                    if (LabelText(label) == "" && !Tappable(label)) return;
                    Add(pad + LabelText(label), Tappable(label) ? label : null);
                    DrawLinks(label, pad);
                    return;
                case Button button:
                    Add(pad + "[" + button.Text + "]" + (button.IsEnabled ? "" : " (gesperrt)"), button);
                    return;
                case ImageButton imageButton:
                    Add(pad + "[Bild-Knopf: " + Source(imageButton.Source) + "]", imageButton);
                    return;
                case Entry entry:
                    var value = entry.IsPassword ? new string('•', (entry.Text ?? "").Length) : entry.Text;
                    Add(pad + "✎ " + (string.IsNullOrEmpty(value) ? Empty(entry.Placeholder) : value) + (entry.IsEnabled ? "" : " (gesperrt)"), entry);
                    return;
                case SearchBar search:
                    Add(pad + "🔍 " + (string.IsNullOrEmpty(search.Text) ? Empty(search.Placeholder) : search.Text), search);
                    return;
                case Editor editor:
                    Add(pad + "✎ Text: " + editor.Text, editor);
                    return;
                case Picker picker:
                    Add(pad + "▾ " + (picker.SelectedIndex < 0 ? "(keine Auswahl)" : picker.Items[picker.SelectedIndex]) + "  {" + string.Join(" | ", picker.Items) + "}", picker);
                    return;
                case DatePicker date:
                    Add(pad + "📅 " + date.Date.ToString(date.Format), date);
                    return;
                case RadioButton radio:
                    Add(pad + (radio.IsChecked ? "(•) " : "( ) ") + radio.Content, radio);
                    return;
                case Switch sw:
                    Add(pad + (sw.IsToggled ? "[x]" : "[ ]"), sw);
                    return;
                case ActivityIndicator spinner:
                    if (spinner.IsRunning) Add(pad + "… lädt");
                    return;
                case Image image:
                    Add(pad + "[Bild: " + Source(image.Source) + (image.Scale == 1 ? "" : " ×" + image.Scale.ToString("0.0")) + "]", Tappable(image) ? image : null);
                    return;
                case WebView web:
                    var html = web.Source as HtmlWebViewSource;
                    Add(pad + "[Web: " + (html != null ? Html(html.Html) : (web.Source as UrlWebViewSource)?.Url) + "]");
                    return;
                // A BoxView gives no line here, though the platform draws it as a filled
                // rectangle.
                case BoxView _:
                    return;
            }
            if (Tappable(e))
            {
                DrawCompound((View)e, pad + "↗ ", e, depth);
                return;
            }
            foreach (var kid in Kids(e)) Draw(kid, depth);
        }

        // Where a row's view stands: « at the left, » at the right.
        static string Side(View view)
        {
            var side = view.HorizontalOptions.Alignment;
            return side == LayoutAlignment.Start ? "« " : side == LayoutAlignment.End ? "» " : "";
        }

        static string Empty(string placeholder)
        {
            return string.IsNullOrEmpty(placeholder) ? "____" : "(" + placeholder + ")";
        }

        View ItemView(ItemsView items, object item)
        {
            return itemViews.GetValue(item, key =>
            {
                var template = items.ItemTemplate is DataTemplateSelector selector ? selector.SelectTemplate(key, items) : items.ItemTemplate;
                var view = (View)template.CreateContent();
                view.BindingContext = key;
                return view;
            });
        }

        // The text of html: line breaks kept, tags dropped.
        static string Html(string html)
        {
            var text = Regex.Replace(html ?? "", "<(br|BR|p|P|hr|HR)[^>]*>", "\n");
            return System.Net.WebUtility.HtmlDecode(Regex.Replace(text, "<[^>]*>", "")).Trim();
        }
    }
}
