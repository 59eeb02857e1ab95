/*
 * Builds Xamarin.Forms pages at runtime from server-described page definitions: a PageItem names a
 * layout type and a list of ControlItem entries, and LayoutPage turns each entry into views,
 * inputs, lists, maps, chat threads or image sliders inside one given Page. InitPage may first
 * fetch a row from the webservice, then InitLayout picks the container and BuildControls or
 * BuildControlsAbsolute fill it, registering every input in postFields under its optionally
 * prefixed name. Buttons, toolbar items, list taps and timers all go through ButtonClick, which
 * posts GetPostFields as JSON, and through ExecuteAction, which reads the resulting action string
 * to navigate, rebuild, pick media or open pages. Definition text passes through Replace so
 * placeholders resolve against the current selection, account, configuration and field values.
 * Shared state such as stackLayout, postFields, Auswahl and the chat lists belongs to the build
 * that is current, and a rebuild replaces it wholesale.
 */
using System;
using System.IO;
using System.Timers;
using System.Threading.Tasks;
using System.Threading;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using System.Net;
using Xamarin.Forms;
using Xamarin.Forms.Maps;
using Xamarin.Essentials;
using Xamarin.Plugin.Calendar.Enums;
using Xamarin.Plugin.Calendar.Models;
using Xamarin.Plugin.Calendar.Controls;
using Newtonsoft.Json;
using ZXing.Net.Mobile.Forms;
using Plugin.Media;
using Plugin.Badge.Abstractions;


namespace TelroRel
{
    /// <summary>
    /// One instance drives one Page for its whole life; it can swap in another page definition in
    /// place through RefreshPage or the ":" and "&gt;" actions, but it always renders into the same
    /// Page object.
    /// </summary>
    public class LayoutPage
    {
        /// <summary>
        /// Target page; InitLayout treats it as a ContentPage for every layout type except
        /// carousel, which needs a CarouselPage.
        /// </summary>
        Page Page;
        /// <summary>
        /// The list view built most recently; reload and refresh actions act on it, so with two
        /// listview controls on one page only the later one is reached.
        /// </summary>
        ListView listview;
        /// <summary>
        /// Control that produced the current list view or chat; a later listview or chat control
        /// overwrites it, and RefreshListView and ListViewWebservice read its webservice.
        /// </summary>
        ControlItem listviewControlItem;
        /// <summary>
        /// Maps a post name to the view that holds its value; recreated at the start of every
        /// InitLayout and read by GetPostFields. Names must be unique within one build, because
        /// Dictionary.Add throws on a repeat and the surrounding catch then stops building the
        /// remaining controls.
        /// </summary>
        Dictionary<string, object> postFields;
        /// <summary>
        /// Owning main page, used for the configuration, menu badges, page creation, static tabs
        /// and whole-layout reloads.
        /// </summary>
        MainPage main;
        /// <summary>
        /// Page that opened this one, or null; #closereload, #closereloadlistview and #refreshchat
        /// call back into it after popping this page.
        /// </summary>
        LayoutPage parent;
        /// <summary>
        /// Definition currently rendered; RefreshPage and the ":" and "&gt;" actions replace it.
        /// </summary>
        PageItem pageitem;
        /// <summary>
        /// Definition passed to the constructor, kept unchanged when pageitem is swapped.
        /// </summary>
        PageItem pageitemStart;
        /// <summary>
        /// Selected row that feeds Replace placeholders, dial numbers, status checks, gallery links
        /// and background images; InitPage may create it or overwrite its fields from a webservice
        /// row.
        /// </summary>
        ListItem Auswahl = null;
        /// <summary>
        /// While non-null, ListViewBuildList searches by today's date and hands the collected event
        /// dates to this calendar, then clears it.
        /// </summary>
        Calendar Cal;
        /// <summary>
        /// Substituted for #ACCOUNTID# in Replace and passed on to pages opened through OpenPage.
        /// </summary>
        long AccountID;
        /// <summary>
        /// DateTime ticks of the last InitPage; 0 means the page has not been built yet.
        /// </summary>
        long lasttick = 0;
        /// <summary>
        /// Preview image of the most recently built photo control; picking or taking a picture
        /// writes its source.
        /// </summary>
        Image fotoimage;
        /// <summary>
        /// Label that shows the file name of the last picked video or document.
        /// </summary>
        Label lblFile;

        /// <summary>
        /// Stores the context, applies the menu and context toolbar items of the initial definition
        /// and defers building until the page appears, so nothing is fetched before the page is
        /// shown.
        /// </summary>
        public LayoutPage(Page page, PageItem item, MainPage mainPage, LayoutPage parentPage, ListItem auswahl = null, long accountid = 0)
        {
            Page = page;
            pageitem = item;
            pageitemStart = item;
            Auswahl = auswahl;
            main = mainPage;
            parent = parentPage;
            AccountID = accountid;
            lasttick = 0;

            page.BackgroundColor = AppColors.Back;

            // Clearing first leaves only this definition's items on the page.
            Page.ToolbarItems.Clear();
            AddToolbarItems(item.menu, ToolbarItemOrder.Primary);
            AddToolbarItems(item.context, ToolbarItemOrder.Secondary);

            page.Appearing += Page_Appearing;
        }

        /// <summary>
        /// Marks this instance as the current layout page, which the countdown and slider timers
        /// check to end themselves. A page builds on its first appearance; pages whose name starts
        /// with "refresh" also rebuild when more than 20,000,000 ticks, two seconds, have passed
        /// since the last build, so a quicker return keeps the old view.
        /// </summary>
        private void Page_Appearing(object sender, EventArgs e)
        {
            App.layoutPage = this;
            // Menu badges are refreshed on every appearance of a refresh page, even when the
            // rebuild below is skipped.
            if (pageitem.name.StartsWith("refresh")) main.menu.RefreshBadges();
            if (lasttick == 0 || (pageitem.name.StartsWith("refresh") && DateTime.Now.Ticks - lasttick > 20000000)) InitPage();
        }

        /// <summary>
        /// Switches to the definition with the given name and rebuilds; asking for the name already
        /// shown does nothing, so repeated calls do not refetch.
        /// </summary>
        public void RefreshPage(Page p, string name)
        {
            if (pageitem.name == name) return;
            pageitem = Common.GetPage(name);
            InitPage();
        }

        /// <summary>
        /// Chooses the data for the build: "-" builds without a selection, a webservice name
        /// fetches one row first, the "config" page uses the stored configuration, and anything
        /// else builds with no field values.
        /// </summary>
        private void InitPage()
        {
            // Recorded before building so Page_Appearing measures the refresh interval from the
            // start of this build.
            lasttick = DateTime.Now.Ticks;
            // Dropping the old indicator keeps ShowWaiting from toggling a view of the previous
            // layout.
            waiting = null;
            // A countdown timer from an "auto" control ends on its next tick when this is false.
            timerStarted = false;
            try
            {
                // With "-" the old selection is discarded, so placeholders taken from Auswahl
                // resolve against nothing.
                if (pageitem.webservice == "-")
                {
                    Auswahl = null;
                    InitLayout(pageitem);
                    return;
                }
                if (!string.IsNullOrEmpty(pageitem.webservice))
                {
                    // A temporary layout holding only a running spinner fills the page until the
                    // webservice answers; InitLayout replaces the page content afterwards.
                    stackLayout = new StackLayout();
                    stackLayout.Margin = new Thickness(10);
                    stackLayout.VerticalOptions = LayoutOptions.FillAndExpand;

                    waiting = new ActivityIndicator();
                    ShowWaiting(true);
                    waiting.Color = AppColors.Waiting;
                    stackLayout.Children.Add(waiting);
                    (Page as ContentPage).Content = stackLayout;

                    // The reply must be a JSON object of strings, and an empty reply counts as an
                    // empty row. Known keys are copied into Auswahl, which is created when absent,
                    // and the whole row is then passed to InitLayout as field values for
                    // prefilling controls.
                    Common.CallWebservice(Replace(pageitem.webservice),
                        (result) =>
                        {
                            Dictionary<string, string> row = result == "" ? new Dictionary<string, string>() : JsonConvert.DeserializeObject<Dictionary<string, string>>(result);
                            if (Auswahl == null) Auswahl = new ListItem();
                            if (row.ContainsKey("extra1")) Auswahl.extra1 = row["extra1"];
                            if (row.ContainsKey("extra2")) Auswahl.extra2 = row["extra2"];
                            if (row.ContainsKey("extra3")) Auswahl.extra3 = row["extra3"];
                            if (row.ContainsKey("extra4")) Auswahl.extra4 = row["extra4"];
                            if (row.ContainsKey("extra5")) Auswahl.extra5 = row["extra5"];
                            // caption is the one key that also changes the page title, besides
                            // updating the selection.
                            if (row.ContainsKey("caption"))
                            {
                                Auswahl.caption = row["caption"];
                                Page.Title = row["caption"];
                            }
                            if (row.ContainsKey("details")) Auswahl.details = row["details"];
                            if (row.ContainsKey("status")) Auswahl.status = row["status"];
                            InitLayout(pageitem, row);
                        },
                        (result) =>
                        {
                            // On failure the message is shown and the "error" definition is
                            // rendered, while pageitem stays unchanged so a later rebuild asks for
                            // the original page again.
                            Page.DisplayAlert("Fehler", result, "OK");
                            var item = Common.GetPage("error");
                            InitLayout(item);
                        }, true);
                }
                else
                if (pageitem.name == "config")
                {
                    // The config page is prefilled from the stored configuration's key and value
                    // data, so its fields show the current settings.
                    InitLayout(pageitem, main.configuration.data);
                }
                else
                {
                    InitLayout(pageitem);
                }
            }
            catch (Exception ex)
            {
                // Exceptions are reported to the webservice with message and stack trace and shown
                // through the platform alert service when one is registered; the page stays as far
                // as it was built.
                Common.CallWebservice("exeption:" + ex.Message + "\r\n" + ex.StackTrace, (result) => { }, (result) => { });
                ITelroRel d = DependencyService.Get<ITelroRel>();
                if (d != null) d.Alert("Fehler", ex.Message);
            }
        }

        /// <summary>
        /// Spinner in the current stack; ShowWaiting toggles it, and null means there is no spinner
        /// to show.
        /// </summary>
        ActivityIndicator waiting = null;
        /// <summary>
        /// Layout that BuildControls adds to; nested builds for "controls" items add to the same
        /// one.
        /// </summary>
        StackLayout stackLayout;
        /// <summary>
        /// Container of "absolute" layouts, filled by BuildControlsAbsolute; its slider ends once
        /// this layout is no longer attached.
        /// </summary>
        AbsoluteLayout absolute;
        /// <summary>
        /// Chat list view; its rows are the ChatItem entries of chatItems.
        /// </summary>
        ListView chat;
        /// <summary>
        /// Button that loads older chat messages; it exists only when the chat type names a chunk
        /// size.
        /// </summary>
        Button chatBtn;
        /// <summary>
        /// Every message of the last chat load in server order; chatPos and the unread index point
        /// into it.
        /// </summary>
        private List<ListItem> chatDaten;
        /// <summary>
        /// Rows actually shown, including day separators, pictures and buttons, so its indices
        /// differ from those of chatDaten.
        /// </summary>
        private List<ChatItem> chatItems;

        /// <summary>
        /// Index in chatDaten of the first message shown.
        /// </summary>
        private int chatPos;
        /// <summary>
        /// Messages shown per load; 0 shows all of them.
        /// </summary>
        private int chatChunkSize;
        /// <summary>
        /// 0 appends new chat rows; a positive value is one more than the index where the next row
        /// is inserted.
        /// </summary>
        private int chatInsert;
        /// <summary>
        /// True while an "auto" countdown of the current build may fire.
        /// </summary>
        private bool timerStarted;
        /// <summary>
        /// Hidden sub-buttons with the control name that a "#show:" action compares against.
        /// </summary>
        private Dictionary<Button, string> buttonsubs;

        /// <summary>
        /// Resets postFields and picks the container from the definition type; every branch except
        /// carousel builds into stackLayout or absolute and then makes that the ContentPage
        /// content.
        /// </summary>
        private void InitLayout(PageItem item, Dictionary<string, string> fields = null)
        {
            try
            {
                postFields = new Dictionary<string, object>();
                if (item.type == "carousel")
                {
                    // Each newline-separated entry in the selection's link text becomes one
                    // gallery page, so a carousel definition needs a selection that carries links.
                    string[] links = Auswahl.link.Split('\n');
                    var carousel = Page as CarouselPage;
                    foreach (var link in links)
                    {
                        var picpage = new ContentPage();
                        carousel.Children.Add(picpage);
                        // On iOS each page is built on its first appearance; the content check
                        // keeps a revisit from building it again.
                        if (Common.iOS)
                        {
                            picpage.Appearing += (sender, e) =>
                            {
                                if (!(picpage.Content is StackLayout)) BuildControlsGalerie(picpage, links, link);
                            };
                        }
                        else
                        {
                            BuildControlsGalerie(picpage, links, link);
                        }
                    }
                }
                else
                    if (item.type == "scrollview")
                {
                    var scrollview = new ScrollView();
                    // marginview applies to the scroll view; the stack's own margin comes from the
                    // page margin setting in CreateStackLayout.
                    scrollview.Margin = GetThickness(item.GetConfig("marginview", ""));

                    stackLayout = CreateStackLayout();
                    BuildControls(item.controls, fields);
                    scrollview.Content = stackLayout;

                    (Page as ContentPage).Content = scrollview;
                }
                else
                if (item.type == "refreshview")
                {
                    var scrollview = new ScrollView();
                    scrollview.Margin = GetThickness(item.GetConfig("marginview", ""));
                    stackLayout = CreateStackLayout();
                    BuildControls(item.controls, fields);
                    scrollview.Content = stackLayout;

                    var refreshview = new RefreshView();
                    refreshview.Margin = GetThickness(item.GetConfig("marginrefresh", ""));
                    refreshview.RefreshColor = AppColors.Waiting;
                    // Pull-to-refresh clears the stack and postFields and rebuilds with the same
                    // fields it was first built with, so prefilled values come from the original
                    // load while webservice-backed controls fetch again.
                    refreshview.Command = new Command(() =>
                    {
                        refreshview.IsRefreshing = true;
                        stackLayout.Children.Clear();
                        postFields.Clear();
                        BuildControls(item.controls, fields);
                        refreshview.IsRefreshing = false;
                    });
                    refreshview.Content = scrollview;
                    (Page as ContentPage).Content = refreshview;
                }
                else
                if (item.type == "absolute")
                {
                    absolute = new AbsoluteLayout();
                    absolute.Margin = GetThickness(item.GetConfig("margin", ""));
                    BuildControlsAbsolute(item.controls, fields);
                    (Page as ContentPage).Content = absolute;
                }
                else
                {
                    stackLayout = CreateStackLayout();
                    BuildControls(item.controls, fields);
                    (Page as ContentPage).Content = stackLayout;
                }
            }
            catch (Exception e)
            {
                Common.CallWebservice("exeption:" + e.Message + "\r\n" + e.StackTrace, (result) => { }, (result) => { });
                ITelroRel d = DependencyService.Get<ITelroRel>();
                if (d != null) d.Alert("Fehler", e.Message);
            }
        }

        /// <summary>
        /// Parses a margin setting: empty gives 0, a single number gives that value on all sides,
        /// and a comma form is read as left, top, right and bottom, so it must carry four integers;
        /// "5,10,5,0" gives left 5, top 10, right 5 and bottom 0.
        /// </summary>
        private Thickness GetThickness(string cfg)
        {
            if (cfg == "") return new Thickness(0);
            if (!cfg.Contains(",")) return new Thickness(Convert.ToInt32(cfg));

            var p = cfg.Split(',');
            return new Thickness(Convert.ToInt32(p[0]),
                Convert.ToInt32(p[1]), Convert.ToInt32(p[2]), Convert.ToInt32(p[3]));
        }

        /// <summary>
        /// Walks the control list in order and appends a view for each to stackLayout, registering
        /// inputs in postFields under postprefix plus the control name. Types are tested one after
        /// another and each handled branch ends with continue, so an unrecognised type falls
        /// through to a label naming it. Any exception stops the remaining controls, is reported to
        /// the webservice and shown as an alert, and the controls built so far stay in place.
        /// </summary>
        private void BuildControls(List<ControlItem> controls, Dictionary<string, string> fields = null, string postprefix = null)
        {
            try
            {
                // Only the top-level call adds a spinner; nested calls for "controls" items pass a
                // prefix and share the outer one.
                if (postprefix == null)
                {
                    waiting = new ActivityIndicator();
                    ShowWaiting(false);
                    waiting.Color = AppColors.Waiting;
                    stackLayout.Children.Add(waiting);
                }
                int pos;

                foreach (var ctl in controls)
                {
                    // IsActionVisible returns null for controls hidden by geo, dial or status
                    // rules; these are skipped entirely, including their post fields.
                    if (IsActionVisible(ctl) == null) continue;

                    if (ctl.type == "button")
                    {
                        var s = IsActionVisible(ctl);
                        if (s != null)
                        {
                            // A non-empty visibility result is the dial number of a DIAL action
                            // and is shown on a second caption line.
                            if (s != "") s = "\n" + s;
                            var button = GetButton(Replace(ctl.caption) + s, ctl);
                            button.Margin = GetThickness(ctl.GetConfig("margin", ""));
                            button.Clicked += (sender, e) => ButtonClick(ctl, postprefix);
                            stackLayout.Children.Add(button);

                            // Photo buttons register an unseen "foto" entry that receives the
                            // picture as Base64, plus a preview image prefilled from the loaded
                            // row's foto value under the server's fotosklein path.
                            if (ctl.action == "#bildauswahl" || ctl.action == "#camera")
                            {
                                postFields.Add("foto", new Entry());
                                var foto = fields != null && fields.ContainsKey("foto") ? fields["foto"] : "";
                                fotoimage = new Image();
                                if (!string.IsNullOrEmpty(foto)) fotoimage.Source = Common.Url + "fotosklein/" + foto;

                                stackLayout.Children.Add(fotoimage);
                            }
                            // The scan entry stays hidden until a scan fills it, and it is posted
                            // under the control name without the prefix.
                            if (ctl.action == "#scan")
                            {
                                var scanEntry = new Entry();
                                scanEntry.IsVisible = false;
                                stackLayout.Children.Add(scanEntry);
                                postFields.Add(ctl.name, scanEntry);
                            }
                            // With value "Enter", pressing return in any Entry already placed
                            // directly in this stack clicks the button, so the button has to come
                            // after the entries it serves.
                            if (ctl.value == "Enter")
                            {
                                foreach (var child in stackLayout.Children)
                                {
                                    if (child is Entry) (child as Entry).Completed += (sender, e) => ButtonClick(ctl, postprefix);
                                }
                            }
                        }
                        continue;
                    }
                    if (ctl.type == "buttonsub")
                    {
                        var s = IsActionVisible(ctl);
                        if (s != null)
                        {
                            if (s != "") s = "\n" + s;
                            var buttonsub = GetButton(Replace(ctl.caption) + s, ctl);
                            // Sub-buttons start hidden and indented by the page's buttonsubleft
                            // setting, 120 when absent; a "#show:" action with their control name
                            // makes them visible.
                            buttonsub.Margin = new Thickness(pageitem.GetConfigInt("buttonsubleft", 120), 0, 0, 0);
                            buttonsub.IsVisible = false;
                            buttonsub.Clicked += (sender, e) => ButtonClick(ctl, postprefix);
                            if (buttonsubs == null) buttonsubs = new Dictionary<Button, string>();
                            buttonsubs.Add(buttonsub, ctl.name);
                            stackLayout.Children.Add(buttonsub);
                        }
                        continue;
                    }

                    if (ctl.type == "buttonimage")
                    {
                        var button = new ImageButton();
                        button.BackgroundColor = GetItemColor(ctl, AppColors.ButtonBack);
                        // For this type the caption holds the image source, not text.
                        button.Source = Replace(ctl.caption);
                        button.Clicked += (sender, e) => ButtonClick(ctl, postprefix);
                        stackLayout.Children.Add(button);

                        continue;
                    }

                    if (ctl.type == "buttonbild" || ctl.type == "buttonupload")
                    {
                        var grid = new Grid
                        {
                            ColumnDefinitions =
                            {
                            new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) },
                            new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star)}
                        }
                        };
                        // Both buttons share one ControlItem and set its action before clicking,
                        // so the action last chosen stays on the control afterwards.
                        var buttonBild = GetButton("Bild-Auswahl", ctl);
                        buttonBild.Clicked += (sender, e) =>
                        {
                            ctl.action = "#bildauswahl";
                            ButtonClick(ctl, postprefix);
                        };
                        var buttonKamera = GetButton("Kamera", ctl);
                        buttonKamera.Clicked += (sender, e) =>
                        {
                            ctl.action = "#camera";
                            ButtonClick(ctl, postprefix);
                        };
                        grid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Auto) });
                        stackLayout.Children.Add(grid);
                        grid.Children.Add(buttonBild, 0, 0);
                        grid.Children.Add(buttonKamera, 1, 0);

                        // Upload adds video and document pickers as well; since its type is
                        // neither buttonvideo nor buttonfile, ExecuteAction stores those picks in
                        // the same foto and fotoname fields as pictures.
                        if (ctl.type == "buttonupload")
                        {
                            var buttonVideo = GetButton("Video-Auswahl", ctl);
                            buttonVideo.Clicked += (sender, e) =>
                            {
                                ctl.action = "#videoauswahl";
                                ButtonClick(ctl, postprefix);
                            };
                            stackLayout.Children.Add(buttonVideo);
                            var buttonFile = GetButton("Dokument-Auswahl", ctl);
                            buttonFile.Clicked += (sender, e) =>
                            {
                                ctl.action = "#fileauswahl";
                                ButtonClick(ctl, postprefix);
                            };
                            stackLayout.Children.Add(buttonFile);
                            lblFile = new Label();
                            stackLayout.Children.Add(lblFile);
                        }

                        // An empty value means a new picture: empty fotoname and foto fields are
                        // registered and the preview comes from the loaded row. A value names an
                        // existing server picture, which is downloaded, Base64-encoded into foto
                        // and named in fotoname, so posting without a new pick sends that picture
                        // back.
                        var foto = Replace(ctl.value);
                        if (string.IsNullOrEmpty(foto))
                        {
                            postFields.Add("fotoname", new Entry());
                            postFields.Add("foto", new Entry());
                            var fotosource = fields != null && fields.ContainsKey("foto") ? fields["foto"] : "";
                            fotoimage = new Image();
                            if (!string.IsNullOrEmpty(fotosource)) fotoimage.Source = Common.Url + "fotosklein/" + fotosource;
                        }
                        else
                        {
                            string s = Common.Url + "?bild=" + foto;
                            string f = GetFilename("Chat-Bilder", "download.jpg");
                            Common.Download(s, f);
                            MemoryStream ms = new MemoryStream();
                            // The temporary download is read fully into memory and then deleted;
                            // the preview goes through GetImage, which keeps its own cached copy
                            // under the picture name.
                            using (FileStream fileStream = new FileStream(f, FileMode.Open, FileAccess.Read))
                            {
                                fileStream.CopyTo(ms);
                            }
                            File.Delete(f);
                            postFields.Add("fotoname", new Entry { Text = foto });
                            postFields.Add("foto", new Entry { Text = Convert.ToBase64String(ms.ToArray()) });
                            fotoimage = GetImage(new Uri(s), null, "Chat-Bilder", foto, 0);
                        }
                        stackLayout.Children.Add(fotoimage);

                        continue;
                    }
                    if (ctl.type == "buttonvideo" || ctl.type == "buttonfile")
                    {
                        // Substring(6) strips "button", so "buttonvideo" gives "video" and
                        // "buttonfile" gives "file"; that word names the picker action and both
                        // posted fields, for example "file" and "filename".
                        var art = ctl.type.Substring(6);
                        var btn = GetButton(ctl.caption, ctl);
                        btn.Clicked += (sender, e) =>
                        {
                            ctl.action = "#" + art + "auswahl";
                            ButtonClick(ctl, postprefix);
                        };
                        stackLayout.Children.Add(btn);
                        lblFile = new Label();
                        stackLayout.Children.Add(lblFile);
                        postFields.Add(art + "name", new Entry());
                        postFields.Add(art, new Entry());
                        continue;
                    }
                    // The camera opens as soon as the control is built; TakePhoto then fills foto
                    // and clicks this control, so the photo is posted without further input.
                    if (ctl.type == "camera")
                    {
                        postFields.Add("foto", new Entry());
                        TakePhoto(ctl);
                        continue;
                    }
                    // The control's click runs as soon as it is built, with a running spinner
                    // shown in the stack.
                    if (ctl.type == "waiting")
                    {
                        var indicator = new ActivityIndicator();
                        indicator.IsVisible = true;
                        indicator.IsRunning = true;
                        stackLayout.Children.Add(indicator);
                        ButtonClick(ctl);
                        continue;
                    }
                    if (ctl.type == "auto")
                    {
                        var label = new Label();
                        var caption = ctl.caption;
                        if (!string.IsNullOrEmpty(caption)) stackLayout.Children.Add(label);
                        // value gives the countdown in seconds and #SEKUNDEN# in the caption shows
                        // what remains. With value 3 the label reads 3, then 2 and 1 on the next
                        // ticks, and the third tick clicks the control and ends the timer. It ends
                        // without clicking once timerStarted is false or another LayoutPage is
                        // current.
                        var seconds = Convert.ToInt32(ctl.value);
                        timerStarted = true;
                        if (!string.IsNullOrEmpty(caption)) label.Text = caption.Replace("#SEKUNDEN#", seconds.ToString());

                        Device.StartTimer(TimeSpan.FromSeconds(1), () =>
                        {
                            if (!timerStarted) return false;
                            if (App.layoutPage != this) return false;
                            if (--seconds <= 0)
                            {
                                ButtonClick(ctl);
                                return false;
                            }
                            if (!string.IsNullOrEmpty(caption)) label.Text = caption.Replace("#SEKUNDEN#", seconds.ToString());
                            return true;
                        });
                        continue;
                    }

                    if (ctl.type == "image")
                    {
                        var image = new Image();
                        image.Source = Replace(ctl.value);
                        image.Margin = new Thickness(0);
                        image.VerticalOptions = LayoutOptions.Start;
                        if (ctl.HasConfig("sekunden"))
                        {
                            image.ScaleTo(Convert.ToDouble(ctl.GetConfig("faktor", "1,3")), (uint)ctl.GetConfigInt("sekunden", 0) * 1000);
                        }
                        stackLayout.Children.Add(image);
                        continue;
                    }
                    if (ctl.type == "backgroundimage")
                    {
                        // A selection whose caption is "backgroundimage" supplies the image
                        // through its html field and takes precedence over the control value.
                        if (Auswahl != null && Auswahl.caption == "backgroundimage" && !string.IsNullOrEmpty(Auswahl.html))
                        {
                            Page.BackgroundImageSource = Auswahl.html;
                        }
                        else if (!string.IsNullOrEmpty(ctl.value))
                        {
                            Page.BackgroundImageSource = ctl.value;
                        }
                        continue;
                    }
                    if (ctl.type == "backgroundimages")
                    {
                        // The interval defaults to 2 seconds; the images come either as a JSON
                        // string array from the webservice or as a comma-separated value.
                        var sekunden = ctl.GetConfigInt("sekunden", 2);
                        if (!string.IsNullOrEmpty(ctl.webservice))
                        {
                            Common.CallWebservice(Replace(ctl.webservice),
                                (result) =>
                                {
                                    List<string> l = result == "" ? new List<string>() : JsonConvert.DeserializeObject<List<string>>(result);
                                    ShowSlider(l.ToArray(), sekunden);
                                }, null);
                        }
                        else
                        {
                            string[] strs = ctl.value.Split(new[] { ',' });
                            ShowSlider(strs, sekunden);
                        }
                        continue;
                    }


                    if (ctl.type == "label")
                    {
                        var label = GetLabel(Replace(ctl.caption), false, false, ctl);
                        stackLayout.Children.Add(label);
                        continue;
                    }

                    if (ctl.type == "html")
                    {
                        var web = GetWebView();
                        var s = Replace(ctl.caption);
                        if (!string.IsNullOrEmpty(ctl.webservice))
                        {
                            Common.CallWebservice(Replace(ctl.webservice),
                                (result) =>
                                {
                                    web.Source = new HtmlWebViewSource { Html = FormatHtml(result) };
                                }, null, true);
                        }
                        else
                        {
                            if (s.StartsWith("https://") || s.StartsWith("http://"))
                                web.Source = s;
                            else
                                web.Source = new HtmlWebViewSource { Html = FormatHtml(s) };
                        }
                        stackLayout.Children.Add(web);
                        continue;
                    }

                    if (ctl.type.StartsWith("map"))
                    {
                        // The digits after "map" set the zoom value, so "map120" gives 120 and
                        // plain "map" uses 60.
                        var zoom = ctl.type.Length == 3 ? 60 : Convert.ToInt32(ctl.type.Substring(3));
                        // With a value the map shows one pin at the position CustomMap.GetLocation
                        // reads from it, labelled with the caption.
                        if (!string.IsNullOrEmpty(ctl.value))
                        {
                            var p = CustomMap.GetLocation(Replace(ctl.value));
                            var map = new CustomMap();
                            map.Init(p, zoom);
                            map.AddPin(new CustomPin { Position = p, Label = Replace(ctl.caption), farbe = "pink" });
                            stackLayout.Children.Add(map);
                            continue;
                        }

                        if (!string.IsNullOrEmpty(ctl.webservice))
                        {
                            Position p;
                            CustomPin mpin = null;
                            // A known device position has the form "lat,lon"; without one the map
                            // centres on position 51, 11 with zoom 600 and no own-position pin.
                            if (Common.geopos != null && Common.geopos.Contains(","))
                            {
                                p = CustomMap.GetLocation(Common.geopos);
                                mpin = new CustomPin { Position = p, Label = "Mein Standort", farbe = "pink" };
                            }
                            else
                            {
                                p = new Position(51, 11);
                                zoom = 600;
                            }
                            var map = new CustomMap();
                            map.Init(p, zoom);
                            map.AddPin(mpin);

                            ShowWaiting(true);
                            // Pins arrive as a JSON list of ListItem, with extra1 as location plus
                            // caption, details and color; tapping an info window runs the
                            // control's action with that item. The map joins the stack only when
                            // the reply arrives, so it ends up after controls built in the
                            // meantime.
                            Common.CallWebservice(Replace(ctl.webservice),
                                (result) =>
                                {
                                    var list = JsonConvert.DeserializeObject<List<ListItem>>(result);
                                    if (list != null)
                                        foreach (var itm in list)
                                        {
                                            var pin = new CustomPin
                                            {
                                                Position = CustomMap.GetLocation(itm.extra1),
                                                Label = itm.caption,
                                                Address = itm.details,
                                                farbe = itm.color
                                            };
                                            pin.InfoWindowClicked += (sender, e) =>
                                            {
                                                ExecuteAction(ctl, itm);
                                            };
                                            pin.CustomInfoWindowClicked += (sender) =>
                                            {
                                                ExecuteAction(ctl, itm);
                                            };
                                            map.AddPin(pin);
                                        }
                                    stackLayout.Children.Add(map);
                                    ShowWaiting(false);
                                },
                                (result) =>
                                {
                                    Page.DisplayAlert("Fehler", result, "OK");
                                    ShowWaiting(false);
                                }, true);
                        }
                        continue;
                    }

                    // Hidden fields are posted but not shown; the value comes from the loaded row
                    // when it has a key equal to the control value, otherwise from the value text
                    // after placeholder replacement.
                    if (ctl.type.StartsWith("hidden"))
                    {
                        var entry = new Entry();
                        entry.Text = fields != null && fields.ContainsKey(ctl.value) ? fields[ctl.value] : Replace(ctl.value);
                        // A prefix such as "7_" from a "controls" item namespaces the field, so
                        // ButtonClick on that item posts only its own fields.
                        var name = (postprefix == null ? "" : postprefix) + ctl.name;
                        postFields.Add(name, entry);
                        continue;
                    }

                    if (ctl.type.StartsWith("field"))
                    {
                        var name = (postprefix == null ? "" : postprefix) + ctl.name;
                        // The star count is the type suffix, so "fieldrating5" gives 5; the entry
                        // is handed to RatingBar with the current value and is what gets posted.
                        if (ctl.type.StartsWith("fieldrating"))
                        {
                            if (!string.IsNullOrEmpty(ctl.caption)) stackLayout.Children.Add(GetLabel(ctl.caption, true));
                            var anzahl = Convert.ToInt32(ctl.type.Substring(11));
                            var value = (ctl.value != null) && fields != null && fields.ContainsKey(ctl.value) ? fields[ctl.value] : Replace(ctl.value);
                            var entry = new Entry();
                            entry.Text = value;
                            postFields.Add(name, entry);
                            var rating = new RatingBar(anzahl, entry, string.IsNullOrEmpty(value) ? 0 : Convert.ToInt32(value));
                            stackLayout.Children.Add(rating);
                            continue;
                        }
                        if (ctl.type == "fieldcombo")
                        {
                            if (!string.IsNullOrEmpty(ctl.caption)) stackLayout.Children.Add(GetLabel(ctl.caption, true));
                            var picker = new Picker();
                            picker.TextColor = GetItemColor(ctl, AppColors.Text, 0);
                            picker.BackgroundColor = GetItemColor(ctl, AppColors.Back, 1);
                            Common.SetFont(picker);
                            if (!string.IsNullOrEmpty(ctl.caption))
                            {
                                AutomationProperties.SetIsInAccessibleTree(picker, true);
                                AutomationProperties.SetHelpText(picker, ctl.caption.EndsWith(":") ? ctl.caption.Substring(0, ctl.caption.Length - 1) : ctl.caption);
                            }

                            // The picker is added at once and filled when the reply arrives. An
                            // "INFO:" reply clears the whole stack and shows only the message;
                            // otherwise the JSON list becomes the items and the one whose id
                            // equals the loaded or literal value is selected, and GetFieldValue
                            // posts the selected id.
                            Common.CallWebservice(Replace(ctl.webservice),
                                (result) =>
                                {
                                    if (result.StartsWith("INFO:"))
                                    {
                                        stackLayout.Children.Clear();
                                        stackLayout.Children.Add(GetLabel(result.Substring(5)));
                                    }
                                    else
                                    {
                                        List<ListItem> list = result == "" ? new List<ListItem>() : JsonConvert.DeserializeObject<List<ListItem>>(result);
                                        picker.ItemsSource = list;
                                        var wert = ctl.value != null && fields != null && fields.ContainsKey(ctl.value) ? fields[ctl.value] : Replace(ctl.value);
                                        picker.SelectedItem = list.Find(k => k.id == wert);
                                    } 

                                }, null, true);
                            postFields.Add(name, picker);
                            stackLayout.Children.Add(picker);
                            continue;
                        }
                        if (ctl.type == "fielddropdown")
                        {
                            if (!string.IsNullOrEmpty(ctl.caption)) stackLayout.Children.Add(GetLabel(ctl.caption, true));
                            var picker = new Picker();
                            Common.SetFont(picker);
                            if (!string.IsNullOrEmpty(ctl.caption))
                            {
                                AutomationProperties.SetIsInAccessibleTree(picker, true);
                                AutomationProperties.SetHelpText(picker, ctl.caption.EndsWith(":") ? ctl.caption.Substring(0, ctl.caption.Length - 1) : ctl.caption);
                            }
                            List<ListItem> items = new List<ListItem>();
                            // Options come from confirm as a comma list, each either "id=caption"
                            // or a bare id used as both, so "a=Alpha,b" gives the items (a, Alpha)
                            // and (b, b).
                            foreach (var s in Replace(ctl.confirm).Split(','))
                            {
                                if (s.Contains("=")) items.Add(new ListItem { id = s.Substring(0, s.IndexOf("=")), caption = s.Substring(s.IndexOf("=") + 1) });
                                else items.Add(new ListItem { id = s, caption = s });
                            }
                            picker.ItemsSource = items;
                            var wert = ctl.value != null && fields != null && fields.ContainsKey(ctl.value) ? fields[ctl.value] : Replace(ctl.value);
                            picker.SelectedItem = items.Find(k => k.id == wert);
                            picker.TextColor = GetItemColor(ctl, AppColors.Text, 0);
                            picker.BackgroundColor = GetItemColor(ctl, AppColors.Back, 1);
                            picker.TitleColor = AppColors.Text;
                            postFields.Add(name, picker);
                            stackLayout.Children.Add(picker);
                            continue;
                        }
                        if (ctl.type == "fieldradio")
                        {
                            if (!string.IsNullOrEmpty(ctl.caption)) stackLayout.Children.Add(GetLabel(ctl.caption, true));
                            // Options are comma-separated in confirm; each radio is registered as
                            // name_1, name_2 and so on, and GetPostFields posts only the checked
                            // one under its group name, the unprefixed control name. With options
                            // "x,y" and y checked the post holds that name with "y".
                            var radios = ctl.confirm.Split(',');
                            var value = (ctl.value != null) && fields != null && fields.ContainsKey(ctl.value) ? fields[ctl.value] : Replace(ctl.value);
                            pos = 0;
                            foreach (var s in radios)
                            {
                                pos++;
                                var radio = new RadioButton();
                                radio.Content = s;
                                radio.GroupName = ctl.name;
                                radio.IsChecked = s == value;
                                radio.TextColor = GetItemColor(ctl, AppColors.Text, 0);
                                radio.BackgroundColor = GetItemColor(ctl, AppColors.Back, 1);
                                radio.BorderColor = GetItemColor(ctl, AppColors.Back, 1);
                                radio.BorderWidth =  0;
                                if (!Common.iOS) radio.FontSize = 14;
                                Common.SetFont(radio);
                                postFields.Add(name + "_" + pos.ToString(), radio);
                                stackLayout.Children.Add(radio);
                            }
                            continue;
                        }
                        if (ctl.type == "fielddate")
                        {
                            if (!string.IsNullOrEmpty(ctl.caption)) stackLayout.Children.Add(GetLabel(ctl.caption, true));
                            var entry = new DatePicker();
                            Common.SetFont(entry);
                            // The date comes from the loaded row when a key matches, otherwise
                            // today; Convert.ToDateTime parses with the current culture, and
                            // GetFieldValue posts the date back as a culture short date string.
                            var s = fields != null && ctl.value != null && fields.ContainsKey(ctl.value) ? fields[ctl.value] : "";
                            entry.Date = s == "" || ctl.value == null ? DateTime.Now : Convert.ToDateTime(s);
                            entry.Format = "dd.MM.yyyy";
                            entry.TextColor = GetItemColor(ctl, AppColors.Text, 0);
                            entry.BackgroundColor = GetItemColor(ctl, AppColors.Back, 1);
                            // A date control with an action runs it on every selection, using the
                            // current Auswahl.
                            if (!string.IsNullOrEmpty(ctl.action))
                            {
                                entry.DateSelected += (sender, e) =>
                                {
                                    ExecuteAction(ctl, Auswahl);
                                };
                            }
                            postFields.Add(name, entry);
                            stackLayout.Children.Add(entry);
                            continue;
                        }
                        if (ctl.type.StartsWith("fieldtext"))
                        {
                            if (!string.IsNullOrEmpty(ctl.caption)) stackLayout.Children.Add(GetLabel(ctl.caption, true));
                            var entry = new ExtendedEditorControl();
                            entry.Keyboard = Keyboard.Plain;
                            Common.SetFont(entry);
                            entry.IsExpandable = true;
                            if (!string.IsNullOrEmpty(ctl.caption))
                            {
                                AutomationProperties.SetIsInAccessibleTree(entry, true);
                                AutomationProperties.SetHelpText(entry, ctl.caption.EndsWith(":") ? ctl.caption.Substring(0, ctl.caption.Length - 1) : ctl.caption);
                            }
                            entry.Text = fields != null && fields.ContainsKey(ctl.value) ? fields[ctl.value] : Replace(ctl.value);
                            entry.TextColor = AppColors.EntryText;
                            entry.BackgroundColor = GetItemColor(ctl, AppColors.EntryBack, 0);
                            // Platzhalter
                            entry.PlaceholderColor = GetItemColor(ctl, AppColors.PlaceholdersText, 1);
                            if (Common.iOS)
                                entry.HeightRequest = ctl.type == "fieldtext" ? 200 : Convert.ToInt32(ctl.type.Substring("fieldtext".Length));
                            postFields.Add(name, entry);
                            stackLayout.Children.Add(entry);

                            continue;
                        }
                        if (ctl.type == "fieldsearch")
                        {
                            var searchBar = new SearchBar();
                            searchBar.Placeholder = "Suchbegriff";
                            searchBar.TextColor = GetItemColor(ctl, AppColors.Text, 0);
                            searchBar.BackgroundColor = GetItemColor(ctl, AppColors.Back, 1);
                            // Only with a calendar attached does the search start with today's
                            // date, matching the date search ListViewBuildList applies in that
                            // case.
                            if (Cal != null) searchBar.Text = DateTime.Now.ToString("dd.MM.yyyy");
                            Common.SetFont(searchBar);
                            searchBar.PlaceholderColor = AppColors.PlaceholdersText;
                            AutomationProperties.SetIsInAccessibleTree(searchBar, true);
                            AutomationProperties.SetHelpText(searchBar, "Suchbegriff");
                            postFields.Add(name, searchBar);
                            // Every text change clicks the control, so each keystroke runs its
                            // webservice or local list refresh.
                            searchBar.TextChanged += (sender, e) =>
                            {
                                ButtonClick(ctl);
                            };
                            stackLayout.Children.Add(searchBar);
                            continue;
                        }
                        // A live scanner view is shown; the first result stops scanning, hides the
                        // view, shows the code in the entry and posts through the control when it
                        // has a webservice. The handler switches to the main thread because it
                        // changes views.
                        if (ctl.type == "fieldscan" || ctl.type == "fieldscanfront")
                        {
                            if (!string.IsNullOrEmpty(ctl.caption)) stackLayout.Children.Add(GetLabel(ctl.caption, true));
                            var scanview = new ZXingScannerView();
                            scanview.IsScanning = true;
                            if (ctl.type == "fieldscanfront")
                            {
                                scanview.Options = new ZXing.Mobile.MobileBarcodeScanningOptions() { UseFrontCameraIfAvailable = true };
                            }
                            stackLayout.Children.Add(scanview);
                            var entry = new Entry();
                            entry.IsVisible = false;
                            Common.SetFont(entry);
                            stackLayout.Children.Add(entry);
                            postFields.Add(ctl.name, entry);
                            scanview.OnScanResult += new ZXingScannerView.ScanResultDelegate((result) =>
                            {
                                scanview.IsScanning = false;

                                Device.BeginInvokeOnMainThread(() =>
                                {
                                    scanview.IsVisible = false;
                                    entry.Text = result.Text;
                                    entry.IsVisible = true;
                                    if (!string.IsNullOrEmpty(ctl.webservice)) ButtonClick(ctl);
                                });
                            });
                            continue;
                        }
                        else
                        {
                            // Any other field type gets a plain Entry; the type only sets password
                            // masking, the enabled state and the keyboard, so an unlisted
                            // "field..." type still yields an ordinary input.
                            if (!string.IsNullOrEmpty(ctl.caption)) stackLayout.Children.Add(GetLabel(ctl.caption, true));
                            var entry = new Entry();

                            entry.TextColor = GetItemColor(ctl, AppColors.Text, 0);
                            entry.BackgroundColor = GetItemColor(ctl, AppColors.Back, 1);
                            entry.PlaceholderColor = AppColors.PlaceholdersText;
                            Common.SetFont(entry);
                            if (!string.IsNullOrEmpty(ctl.caption))
                            {
                                AutomationProperties.SetIsInAccessibleTree(entry, true);
                                AutomationProperties.SetHelpText(entry, ctl.caption.EndsWith(":") ? ctl.caption.Substring(0, ctl.caption.Length - 1) : ctl.caption);
                            }
                            if (ctl.value != null) entry.Text = fields != null && fields.ContainsKey(ctl.value) ? fields[ctl.value] : Replace(ctl.value);
                            entry.IsPassword = ctl.type == "fieldpassword";
                            entry.IsEnabled = ctl.type != "fielddisabled";
                            if (ctl.type == "fieldemail") entry.Keyboard = Keyboard.Email;
                            if (ctl.type == "fieldzahl") entry.Keyboard = Keyboard.Numeric;
                            if (ctl.type == "fieldtelefon") entry.Keyboard = Keyboard.Telephone;
                            if (ctl.type == "fieldurl") entry.Keyboard = Keyboard.Url;
                            if (ctl.type == "fieldchat") entry.Keyboard = Keyboard.Chat;
                            if (ctl.type == "fieldplain") entry.Keyboard = Keyboard.Plain;
                            postFields.Add(name, entry);
                            stackLayout.Children.Add(entry);
                        }
                        continue;
                    }

                    if (ctl.type.StartsWith("listview"))
                    {
                        if (!string.IsNullOrEmpty(ctl.caption)) stackLayout.Children.Add(GetLabel(ctl.caption, true));
                        listview = new ListView();
                        listview.HasUnevenRows = true;

                        listviewControlItem = ctl;
                        listview.BackgroundColor = AppColors.Back;
                        // The previously tapped item keeps its highlight until the next tap resets
                        // it to its background colour.
                        ListItem selected = null;
                        // The control's own action is saved because a tapped item's action
                        // overwrites ctl.action; items without one get the saved action back.
                        var actionListviewClick = ctl.action;
                        listview.ItemTapped += (sender, e) =>
                        {
                            if (selected != null) selected.selectedcolor = selected.backgroundcolor;
                            selected = e.Item as ListItem;
                            selected.selectedcolor = AppColors.ListViewSelected;
                            if (!string.IsNullOrEmpty(ctl.action) || (selected != null))
                            {
                                if (selected != null && !string.IsNullOrEmpty(selected.action)) ctl.action = selected.action; else ctl.action = actionListviewClick;
                                ExecuteAction(ctl, selected, true);
                            }
                        };

                        // The suffix sets the icon column width, so "listview80" gives 80 and
                        // plain "listview" uses 60.
                        var k = ctl.type.Length == 8 ? 60 : Convert.ToInt32(ctl.type.Substring(8));
                        if (!ctl.HasConfig("template"))
                        {
                            listview.ItemTemplate = ListViewDataTemplate(k, GetItemColor(ctl, AppColors.BadgeColor, 0));
                            listview.SeparatorColor = AppColors.ListViewSeparatorColor;
                        }
                        else
                        {
                            listview.ItemTemplate = ListViewBoxTemplate();
                        }
                        listview.Margin = new Thickness(0, 20, 0, 0);
                        stackLayout.Children.Add(listview);

                        // The child count right after adding the list is one past the list's
                        // index, which lets an "INFO:" reply replace exactly the list with a
                        // message label.
                        ListViewWebservice(stackLayout.Children.Count);
                        continue;
                    }

                    if (ctl.type.StartsWith("carousel"))
                    {
                        if (!string.IsNullOrEmpty(ctl.caption)) stackLayout.Children.Add(GetLabel(ctl.caption, true));
                        // The suffix sets the carousel height, 250 by default; an "INFO:" reply
                        // shrinks it to 40 and shows the message as its empty view.
                        var k = ctl.type.Length == 8 ? 250 : Convert.ToInt32(ctl.type.Substring(8));
                        var indicatorView = new IndicatorView
                        {
                            IndicatorColor = Color.LightGray,
                            SelectedIndicatorColor = Color.DarkGray,
                            HorizontalOptions = LayoutOptions.Center
                        };

                        var carousel = new CarouselView
                        {
                            Loop = false,
                            PeekAreaInsets = 40,
                            HeightRequest = k,
                            IndicatorView = indicatorView
                        };

                        Common.CallWebservice(Replace(ctl.webservice),
                            (result) =>
                            {
                                ShowWaiting(false);
                                if (result.StartsWith("INFO:"))
                                {
                                    carousel.HeightRequest = 40;
                                    carousel.EmptyView = GetLabel(result.Substring(5), false, false, null);
                                    return;
                                }
                                carousel.ItemsSource = ListViewBuildList(result);
                            },
                            (result) =>
                            {
                                ShowWaiting(false);
                                return;
                            }, true);

                        // The template command receives the tapped item's id and runs the
                        // control's action for each item with that id.
                        carousel.ItemTemplate = new CarouselTemplateSelector(new Command<object>((par) =>
                        {
                            if (par == null || carousel.ItemsSource == null) return;
                            var id = par.ToString();
                            foreach (ListItem itm in carousel.ItemsSource as List<ListItem>)
                                if (itm.id == id) ExecuteAction(ctl, itm);
                        }), k);
                        stackLayout.Children.Add(carousel);
                        stackLayout.Children.Add(indicatorView);
                        continue;
                    }
                    if (ctl.type == "controls")
                    {
                        if (!string.IsNullOrEmpty(ctl.webservice))
                        {
                            var s = Replace(ctl.webservice);
                            ShowWaiting(true);
                            // Fetched synchronously, so the build waits for the reply; each
                            // returned item that carries controls is built into the same stack
                            // with its id and an underscore as prefix. An item with id "7" and a
                            // field "menge" registers "7_menge", which GetPostFields("7_") posts
                            // as "menge".
                            var result = Common.CallWebserviceSync(s);
                            ShowWaiting(false);
                            foreach (var itm in ListViewBuildList(result))
                            {
                                if (itm.controls != null && itm.controls.Count > 0) BuildControls(itm.controls, null, itm.id + "_");
                            }
                        }
                        continue;
                    }
                    if (ctl.type.StartsWith("chat"))
                    {
                        // The digits after "chat" set how many messages are shown before older
                        // ones must be loaded, so "chat20" shows the last 20 and plain "chat"
                        // shows all.
                        chatChunkSize = ctl.type.Length > 4 ? Convert.ToInt32(ctl.type.Substring(4)) : 0;
                        chatInsert = 0;
                        if (chatChunkSize > 0)
                        {
                            chatBtn = GetButton("ältere laden", ctl);
                            chatBtn.IsVisible = false;
                            chatBtn.Clicked += (sender, e) => ChatWeitereLaden();
                            stackLayout.Children.Add(chatBtn);
                        }

                        // The chat control also becomes the control that RefreshListView reloads
                        // for chat pages.
                        listviewControlItem = ctl;
                        chat = new ListView();
                        chat.HasUnevenRows = true;
                        chat.BackgroundColor = AppColors.Back;
                        chat.ItemTemplate = new ChatTemplateSelector(new Command<object>((par) =>
                        {
                            if (par == null) return;
                            var id = par.ToString();
                            // An image message is reached through its image row, which can open the image.
                            if (id != "")
                                foreach (ChatItem itm in chatItems.FindAll(c => c.Item == null || c.FullUrl != null || !c.Item.details.StartsWith("#BILD:")))
                                    if (itm.id == id)
                                    {
                                        ChatAction(itm);
                                        return;
                                    }
                        }));
                        chat.SeparatorVisibility = SeparatorVisibility.None;
                        chat.ItemTapped += (sender, e) =>
                        {
                        };
                        stackLayout.Children.Add(chat);
                        if (!string.IsNullOrEmpty(ctl.webservice))
                        {
                            var s = Replace(ctl.webservice);
                            ShowWaiting(true);
                            Common.CallWebservice(s,
                                (result) =>
                                {
                                    try
                                    {
                                        ShowWaiting(false);
                                        // An "ERROR:" reply may end in "|ACTION:" followed by an
                                        // action; the text before it is shown and that action then
                                        // runs.
                                        if (result.StartsWith("ERROR:"))
                                        {
                                            var resText = result.Substring(6);
                                            var resCmd = "";
                                            if (resText.Contains("|ACTION:"))
                                            {
                                                resCmd = resText.Substring(resText.IndexOf("|ACTION:") + 8);
                                                resText = resText.Substring(0, resText.IndexOf("|ACTION:"));
                                            }
                                            Page.DisplayAlert("Fehler", resText, "OK");
                                            if (resCmd != "")
                                            {
                                                var itm = new ControlItem();
                                                itm.action = resCmd;
                                                ExecuteAction(itm);
                                            }

                                            return;
                                        }
                                        chatDaten = ListViewBuildList(result);
                                        // With 50 messages and chunk size 20, chatPos becomes 30
                                        // and messages 30 to 49 are shown.
                                        chatPos = chatChunkSize > 0 && chatDaten.Count > chatChunkSize ? chatDaten.Count - chatChunkSize : 0;
                                        string vor = "";
                                        int unread = -1;
                                        for (int i = 0; i < chatDaten.Count; i++)
                                        {
                                            // The first message whose link flags contain "u" is
                                            // taken as the first unread one.
                                            if (chatDaten[i].link.Contains("u"))
                                            {
                                                unread = i;
                                                break;
                                            }
                                        }
                                        // Disabled while the rows are rebuilt, so loading older
                                        // messages cannot start on a half-filled list.
                                        if (chatBtn != null) chatBtn.IsEnabled = false;
                                        // On iOS the list always starts at the first unread
                                        // message, so the scroll target becomes the first of the
                                        // shown messages.
                                        if (Common.iOS)
                                            if (unread >= 0)
                                            {
                                                chatPos = unread;
                                                unread = 0;
                                            }
                                        // Elsewhere the window is widened back to an earlier
                                        // unread message, and otherwise unread becomes an offset
                                        // into the shown part. With chatPos 30, unread 25 gives
                                        // chatPos 25 and offset 0, while unread 40 keeps chatPos
                                        // 30 with offset 10, so the scroll lands on message 40.
                                        if (!Common.iOS)
                                            if (unread >= 0)
                                            {
                                                if (unread < chatPos)
                                                {
                                                    chatPos = unread;
                                                    unread = 0;
                                                }
                                                else unread = unread - chatPos;
                                            }
                                        chatItems = new List<ChatItem>();
                                        for (int i = chatPos; i < chatDaten.Count; i++) ChatAddRow(chatDaten[i], ref vor);
                                        if (chatBtn != null)
                                        {
                                            chatBtn.IsVisible = chatPos > 0;

                                            chatBtn.Text = "ältere laden (" + chatPos.ToString() + ")";
                                        }

                                        chat.ItemsSource = chatItems;
                                        if (chatBtn != null) chatBtn.IsEnabled = true;
                                        // Without unread messages the list scrolls to its end,
                                        // otherwise to the row of the first unread message.
                                        if (unread == -1)
                                            ScrollToListViewEnd();
                                        else ScrollToListViewPos(chatItems.FindIndex(c => c.Item == chatDaten[chatPos + unread]));
                                    }
                                    catch (Exception e)
                                    {
                                        ShowWaiting(false);
                                        Common.CallWebservice("exeption:" + e.Message + "\r\n" + e.StackTrace, (result2) => { }, (result2) => { });
                                    }

                                },
                                (result) =>
                                {
                                    ShowWaiting(false);
                                    Common.CallWebservice("exeption:" + result, (result2) => { }, (result2) => { });
                                }, true, true);
                        }
                        continue;
                    }

                    if (ctl.type == "checkboxes")
                    {
                        // Each returned item becomes a switch keyed by its id, on when its details
                        // are non-empty; GetFieldValue posts "1" for on and an empty string for
                        // off. The switches arrive with the reply, inside a table already placed
                        // in the stack.
                        var tableView = new TableView
                        {
                            Intent = TableIntent.Form
                        };
                        var tableSectionChk = new TableSection();
                        tableView.Root.Add(tableSectionChk);
                        Common.CallWebservice(Replace(ctl.webservice),
                            (result) =>
                            {
                                List<ListItem> l = result == "" ? new List<ListItem>() : JsonConvert.DeserializeObject<List<ListItem>>(result);
                                foreach (var v in l)
                                {
                                    var chk = new SwitchCell { Text = v.caption, On = v.details != "" };
                                    postFields.Add(v.id, chk);
                                    tableSectionChk.Add(chk);
                                }
                            },
                            (result) =>
                            {
                                Page.DisplayAlert("Fehler", result, "OK");
                            }, false);
                        stackLayout.Children.Add(tableView);
                        continue;
                    }

                    if (ctl.type == "qrcode")
                    {
                        // The loaded row's value for the key named by value is encoded, or else
                        // the value text itself after placeholder replacement.
                        var value = fields != null && fields.ContainsKey(ctl.value) ? fields[ctl.value] : Replace(ctl.value);
                        ZXingBarcodeImageView qrCodeImage = GenerateQR(value);
                        stackLayout.Children.Add(qrCodeImage);

                        continue;
                    }
                    // Unlisted types stay visible as a label naming the type.
                    stackLayout.Children.Add(GetLabel("Unbekannter Typ: " + ctl.type, false, false, null));
                }
                // Only when Config.Url contains this text does the build focus the gebdat field
                // one second later; the timer runs once.
                if (Config.Url.Contains("client-portal.example"))
                    Device.StartTimer(TimeSpan.FromSeconds(1), () =>
                    {
                        foreach (var fld in postFields)
                        {
                            if (fld.Key == "gebdat")
                            {
                                (fld.Value as Entry).Focus();
                            }
                        }
                        return false;
                    });
            }
            catch (Exception e)
            {
                Common.CallWebservice("exeption:" + e.Message + "\r\n" + e.StackTrace, (result) => { }, (result) => { });
                ITelroRel d = DependencyService.Get<ITelroRel>();
                if (d != null) d.Alert("Fehler", e.Message);
            }
        }

        /// <summary>
        /// Offers actions for a tapped chat row, ignoring day separators and invitation buttons.
        /// The choices depend on the row: opening the picture needs a full image URL, deleting
        /// needs a "D" in the message status, and forwarding gets picture variants when the text
        /// has the "#BILD:name|text" form.
        /// </summary>
        private async void ChatAction(ChatItem itm)
        {
            if (itm.Typ == "" || itm.Typ == "b" || itm.Item == null) return;

            var l = new List<string>();
            var nachricht = itm.Item.details;
            var hasBild = nachricht.StartsWith("#BILD:");
            if (itm.FullUrl != null) l.Add("Bild öffnen");
            if (itm.Item.status.Contains("D")) l.Add(hasBild ? "Nachricht mit Bild löschen" : "Nachricht löschen");
            if (hasBild) l.Add("Nachricht mit Bild weiterleiten");
            if (hasBild) l.Add("Nachricht ohne Bild weiterleiten");
            if (hasBild) l.Add("Bild weiterleiten");
            if (!hasBild) l.Add("Nachricht weiterleiten");
            var k = await Page.DisplayActionSheet("Aktion ausführen", "Abbrechen", null, l.ToArray());
            if (k == "Abbrechen") return;
            if (k == "Bild öffnen") Common.OpenUrl(itm.FullUrl);
            else
            if (k.Contains("löschen"))
            {
                if (!await Page.DisplayAlert("Nachricht löschen", "Wirklich löschen?", "Ja", "Nein")) return;
                // The server delete runs without waiting for its reply; every row of the message,
                // text and picture alike, is removed locally by its id.
                Common.CallWebservice("deletechatmessage&id=" + itm.Item.id, (result) => { }, (result) => { });
                
                // Nachricht aus Liste löschen
                for(int i = chatItems.Count - 1; i >= 0; i--)
                {
                    if (chatItems[i].Item != null && chatItems[i].Item.id == itm.Item.id) chatItems.RemoveAt(i);
                }

                // neue Bildschirmanzeige
                chat.ItemsSource = null;
                chat.ItemsSource = chatItems;
            }
            else
            if (k.Contains("weiterleiten"))
            {
                // Forwarding opens the messagessend page with a new selection, extra5 carrying the
                // picture name and extra4 the text. For "#BILD:x.jpg|hi" forwarding with picture
                // sets both, the variant with "ohne" only the text, and picture-only forwarding
                // only extra5.
                var p = new ListItem();

                // Bild weiterleiten
                if (hasBild && !k.Contains("ohne")) p.extra5 = nachricht.Substring(6, nachricht.IndexOf('|') - 6);

                // Bildangabe aus Nachricht löschen
                if (hasBild) nachricht = nachricht.Substring(nachricht.IndexOf('|') + 1);
                if (k != "Bild weiterleiten") p.extra4 = nachricht;

                OpenPage("messagessend", p);
            }
        }

        /// <summary>
        /// Loads the previous chunk above the shown messages: with chatPos 30 and chunk size 20,
        /// newPos is 10 and rows for messages 10 to 29 are inserted at the top in order.
        /// </summary>
        private void ChatWeitereLaden()
        {
            var newPos = chatPos - chatChunkSize < 0 ? 0 : chatPos - chatChunkSize;
            // chatInsert set to 1 makes AddToChat insert rows at the top in order, each new row
            // after the previous one, instead of appending, until it is set back to 0 below.
            chatInsert = 1;
            var vor = "";
            chatBtn.IsVisible = newPos > 0;
            chatBtn.IsEnabled = false;

            chatBtn.Text = "ältere laden (" + newPos.ToString() + ")";

            for (int i = newPos; i < chatPos; i++)
                ChatAddRow(chatDaten[i], ref vor);

            // After the inserts the first old row sits at chatInsert - 1; when it is a day
            // separator for the same day as the last inserted message it would repeat the date, so
            // it is removed.
            if ((chatItems[chatInsert - 1].Typ == "") && (chatItems[chatInsert - 1].Vor == vor))
                chatItems.RemoveAt(chatInsert - 1);
            chatInsert = 0;

            chatBtn.IsEnabled = true;
            chatPos = newPos;
            // ItemsSource is reset through null because chatItems is a plain list, and the view
            // picks up changes only on reassignment.
            chat.ItemsSource = null;
            chat.ItemsSource = chatItems;
            // Scrolls to the top, where the older messages now are.
            ScrollToListViewPos(0);
        }

        /// <summary>
        /// Row template for list items: the icon in a column spalte1 wide spanning both rows,
        /// caption above details in the middle, and the badge in a 30-wide right column. Values
        /// bind by property name to ListItem, including the colours ListViewBuildList precomputes.
        /// </summary>
        DataTemplate ListViewDataTemplate(int spalte1, Color badgecolor)
        {
            return new DataTemplate(() =>
            {
                var grid = new Grid();
                grid.ColumnDefinitions.Add(new ColumnDefinition { Width = spalte1 });
                grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Star });
                grid.ColumnDefinitions.Add(new ColumnDefinition { Width = 30 });
                grid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Auto) });
                grid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Auto) });
                var caption = new Label();
                // Captions are bold only when Config.Font is empty.
                if (Config.Font == "")
                    caption.FontAttributes = FontAttributes.Bold;
                caption.VerticalOptions = LayoutOptions.Start;
                caption.Margin = new Thickness(0, 6, 0, 0);
                caption.SetBinding(Label.TextProperty, "caption");
                caption.SetBinding(Label.TextColorProperty, "captioncolor");
                Common.SetFont(caption);
                var details = new Label { FontSize = 12 };
                details.VerticalOptions = LayoutOptions.StartAndExpand;
                details.Margin = new Thickness(0, 0, 0, 6);
                details.SetBinding(Label.TextProperty, "details");
                details.SetBinding(Label.TextColorProperty, "detailscolor");
                Common.SetFont(details);
                var badge = new Badge(20, 10, badgecolor);
                badge.SetBinding(Badge.TextProperty, "badge");
                var image = new TintedImage();
                image.Margin = new Thickness(7, 6, 15, 6);
                image.Aspect = Aspect.AspectFit;
                image.MinimumWidthRequest = 30;
                image.WidthRequest = 30;
                image.MinimumHeightRequest = 40;
                image.HeightRequest = 50;
                image.VerticalOptions = LayoutOptions.Start;
                image.SetBinding(Image.SourceProperty, "icon");
                image.SetBinding(TintedImage.TintColorProperty, "tintcolor");
                grid.Children.Add(image, 0, 0);
                grid.Children.Add(caption, 1, 0);
                grid.Children.Add(details, 1, 1);
                grid.Children.Add(badge, 2, 0);
                Grid.SetRowSpan(image, 2);
                Grid.SetRowSpan(badge, 2);
                // Binding the background to selectedcolor lets the ItemTapped handler highlight a
                // row by changing that property.
                grid.SetBinding(Grid.BackgroundColorProperty, "selectedcolor");
                var swipeView = new SwipeView();
                // Three right-side swipe items, bound to swipecolorNc, swipecaptionN,
                // swipecommandN and swipevisibleN for N from 1 to 3.
                for (var s = 1; s <= 3; s++)
                {
                    var item = new SwipeItemView();
                    var itemlabel = new Label();
                    var frame = new Frame
                    {
                        Content = itemlabel,
                        CornerRadius = 30
                    };
                    frame.SetBinding(Frame.BackgroundColorProperty, "swipecolor" + s.ToString() + "c");
                    itemlabel.SetBinding(Label.TextProperty, "swipecaption" + s.ToString());
                    item.Content = frame;
                    // The command parameter is a webservice call; its reply is one ListItem whose
                    // caption, details, icon and colour update this cell's views directly while
                    // the bound item stays as it was.
                    item.Command = new Command(par =>
                    {
                        if (par == null) return;
                        Common.CallWebservice(Replace(par.ToString()),
                            (result) =>
                            {
                                var row = JsonConvert.DeserializeObject<ListItem>(result);
                                if (row != null && row.caption != null) caption.Text = row.caption;
                                if (row != null && row.details != null) details.Text = row.details;
                                // The colour is read from the reply's color string, and only set
                                // when the reply includes captioncolor.
                                if (row != null && row.captioncolor != null) caption.TextColor = GetItemColor(row.color, AppColors.Text, 0);
                                if (row != null && row.icon != null) image.Source = row.icon;
                            },
                            (result) =>
                            {
                                Page.DisplayAlert("Fehler", result, "OK");
                            });
                    });
                    item.SetBinding(SwipeItemView.CommandParameterProperty, "swipecommand" + s.ToString());
                    item.SetBinding(SwipeItemView.IsVisibleProperty, "swipevisible" + s.ToString());
                    swipeView.RightItems.Add(item);
                }
                swipeView.RightItems.SwipeBehaviorOnInvoked = SwipeBehaviorOnInvoked.Close;
                swipeView.Content = grid;
                return new ViewCell { View = swipeView };
            });
        }

        /// <summary>
        /// Card template chosen by a template setting: image above caption and details in a
        /// rounded, shadowed frame, with no badge or swipe items.
        /// </summary>
        DataTemplate ListViewBoxTemplate()
        {
            return new DataTemplate(() =>
            {
                var stack = new StackLayout();

                var caption = new Label();
                if (Config.Font == "")
                    caption.FontAttributes = FontAttributes.Bold;

                caption.VerticalOptions = LayoutOptions.Start;
                caption.Margin = new Thickness(10, 6, 0, 0);
                caption.SetBinding(Label.TextProperty, "caption");
                caption.SetBinding(Label.TextColorProperty, "captioncolor");
                Common.SetFont(caption);
                var details = new Label { FontSize = 12 };
                details.VerticalOptions = LayoutOptions.StartAndExpand;
                details.Margin = new Thickness(10, 0, 0, 6);
                details.SetBinding(Label.TextProperty, "details");
                details.SetBinding(Label.TextColorProperty, "detailscolor");
                Common.SetFont(details);
                var image = new Image();
                image.Margin = new Thickness(7, 6, 15, 6);
                image.Aspect = Aspect.AspectFit;
                image.VerticalOptions = LayoutOptions.Start;
                image.SetBinding(Image.SourceProperty, "icon");
                stack.Children.Add(image);
                stack.Children.Add(caption);
                stack.Children.Add(details);

                var frame = new Frame
                {
                    Content = stack,
                };
                frame.BorderColor = Color.Gray;
                frame.Margin = 8;
                frame.HasShadow = true;
                frame.CornerRadius = 20;
                frame.VerticalOptions = LayoutOptions.FillAndExpand;

                return new ViewCell { View = frame };
            });
        }



        /// <summary>
        /// Encodes the value as a QR code rendered at and requesting 350 by 350.
        /// </summary>
        private ZXingBarcodeImageView GenerateQR(string codeValue)
        {
            var qrCode = new ZXingBarcodeImageView
            {
                BarcodeFormat = ZXing.BarcodeFormat.QR_CODE,
                BarcodeOptions = new ZXing.QrCode.QrCodeEncodingOptions { Height = 350, Width = 350 },
                BarcodeValue = codeValue,
                VerticalOptions = LayoutOptions.CenterAndExpand,
                HorizontalOptions = LayoutOptions.CenterAndExpand,
                WidthRequest = 350,
                HeightRequest = 350,
            };
            return qrCode;
        }


        /// <summary>
        /// Loads the current list view from its control's webservice. With stackPos 0, or larger
        /// than the child count, an "INFO:" reply replaces the whole stack with the message;
        /// otherwise only the child at stackPos - 1 is replaced. "ERROR:" replies are shown and may
        /// run a follow-up action, and a failure while setting the items is shown as an alert.
        /// </summary>
        private void ListViewWebservice(int stackPos = 0)
        {
            if (!string.IsNullOrEmpty(listviewControlItem.webservice))
            {
                ShowWaiting(true);
                Common.CallWebservice(Replace(listviewControlItem.webservice),
                    (result) =>
                    {
                        try
                        {
                            ShowWaiting(false);
                            if (result.StartsWith("INFO:"))
                            {
                                var label = GetLabel(result.Substring(5));
                                if (stackPos == 0 || stackPos > stackLayout.Children.Count)
                                {
                                    stackLayout.Children.Clear();
                                    stackLayout.Children.Add(label);
                                }
                                else
                                {
                                    stackLayout.Children[stackPos - 1] = label;
                                }
                                return;
                            }
                            if (result.StartsWith("ERROR:"))
                            {
                                var text = result.Substring(6);
                                var action = "";
                                if (text.Contains("|ACTION:"))
                                {
                                    action = text.Substring(text.IndexOf("|ACTION:") + 8);
                                    text = text.Substring(0, text.IndexOf("|ACTION:"));
                                }
                                Page.DisplayAlert("Fehler", text, "OK");
                                if (action != "") ExecuteAction(new ControlItem { action = action });
                                return;
                            }
                            List<ListItem> daten = null;
                            try
                            {
                                daten = ListViewBuildList(result);
                                listview.ItemsSource = daten;
                            }
                            catch (Exception e)
                            {
                                Page.DisplayAlert("Fehler", e.Message, "OK");
                            }
                            SetBadges(daten);
                            // Makes the stack measure again now that the list has rows.
                            stackLayout.ForceLayout();

                        }
                        catch (Exception e)
                        {
                            Common.CallWebservice("exeption:" + e.Message + "\r\n" + e.StackTrace, (result2) => { }, (result2) => { });
                        }
                    },
                    (result) =>
                    {
                        // A failed call only hides the spinner; the list keeps its previous items.
                        ShowWaiting(false);
                    }, true);
            }
        }

        /// <summary>
        /// Only pages whose type starts with "badge" set badges. Type "badge" counts the items,
        /// while longer badge types add up each item's badge number, so "2", "" and "3" give 5. The
        /// total goes to the tab, the start menu and the app icon, where 0 clears the icon badge.
        /// </summary>
        private void SetBadges(List<ListItem> list)
        {
            if (pageitem.type.StartsWith("badge"))
            {
                int badge = 0;
                if (pageitem.type == "badge")
                {
                    badge += list.Count;
                }
                else
                {
                    foreach (var itm in list)
                    {
                        if (!string.IsNullOrEmpty(itm.badge)) badge += Convert.ToInt32(itm.badge);
                    }
                }
                TabBadge.SetBadgeText(Page, badge > 0 ? badge.ToString() : "");
                TabBadge.SetBadgeColor(Page, AppColors.BadgeTabColor);
                TabBadge.SetBadgeTextColor(Page, AppColors.BadgeTextColor);
                main.menu.SetStartBadge(badge);
                if (badge > 0) Plugin.Badge.CrossBadge.Current.SetBadge(badge); else Plugin.Badge.CrossBadge.Current.ClearBadge();
            }

        }

        /// <summary>
        /// Reads every registered input into a name and value map. With a prefix only names
        /// starting with it are taken and the prefix is removed; radios contribute only the checked
        /// one, under their group name, and null values become empty strings.
        /// </summary>
        Dictionary<string, string> GetPostFields(string postprefix = null)
        {
            var ret = new Dictionary<string, string>();
            foreach (var fld in postFields)
            {
                var name = fld.Key;
                if (postprefix != null)
                {
                    if (!name.StartsWith(postprefix)) continue;
                    name = name.Substring(postprefix.Length);
                }


                if (fld.Value is RadioButton)
                {
                    var radio = fld.Value as RadioButton;
                    if (!radio.IsChecked) continue;
                    ret.Add(radio.GroupName, radio.Content.ToString());
                    continue;
                }
                var value = GetFieldValue(fld.Value);
                ret.Add(name, !string.IsNullOrEmpty(value) ? value : string.Empty);
            }
            return ret;
        }

        /// <summary>
        /// Converts each supported view to its posted text: pickers give the selected item's id or
        /// "", switches "1" or "", dates their culture short date and text inputs their Text; any
        /// other object gives an empty string.
        /// </summary>
        private string GetFieldValue(object field)
        {
            if (field == null) return string.Empty;
            if (field is ExtendedEditorControl) return (field as ExtendedEditorControl).Text;
            if (field is Editor) return (field as Editor).Text;
            if (field is Entry) return (field as Entry).Text;
            if (field is Picker) return ((field as Picker).SelectedItem == null) ? "" : ((field as Picker).SelectedItem as ListItem).id;
            if (field is SwitchCell) return (field as SwitchCell).On ? "1" : "";
            if (field is EntryCell) return (field as EntryCell).Text;
            if (field is SearchBar) return (field as SearchBar).Text;
            if (field is DatePicker) return (field as DatePicker).Date.ToShortDateString();
            return string.Empty;
        }



        /// <summary>
        /// Public entry for refreshing data from outside; it runs on the main thread and refreshes
        /// the menu badges first. Refresh pages reload the list and badges silently, ignoring
        /// "ERROR:" replies and showing no spinner. Chat pages refetch and append rows for the
        /// reply's entries from chatPos on, starting with a day separator, then scroll to the end.
        /// </summary>
        public void RefreshListView()
        {
            Device.BeginInvokeOnMainThread(() =>
            {
                try
                {
                    main.menu.RefreshBadges();
                    if (pageitem.name.StartsWith("refresh"))
                    {
                        if (listviewControlItem == null) return;
                        if (listview == null) return;
                        Common.CallWebservice(Replace(listviewControlItem.webservice),
                            (result) =>
                            {
                                if (result.StartsWith("ERROR:")) return;
                                List<ListItem> daten = ListViewBuildList(result);
                                listview.ItemsSource = daten;
                                SetBadges(daten);
                            }, null);
                        return;
                    }
                    if (pageitem.name.EndsWith("chat"))
                    {
                        if (listviewControlItem == null) return;
                        Common.CallWebservice(Replace(listviewControlItem.webservice),
                            (result) =>
                            {
                                if (result.StartsWith("ERROR:")) return;

                                var daten = ListViewBuildList(result);
                                string vor = "";
                                for (int i = chatPos; i < daten.Count; i++) ChatAddRow(daten[i], ref vor);
                                chat.ItemsSource = null;
                                chat.ItemsSource = chatItems;
                                ScrollToListViewEnd();
                            }, null, true, true);
                        return;
                    }
                }
                catch (Exception e)
                {
                    Common.CallWebservice("exeption:" + e.Message + "\r\n" + e.StackTrace, (result) => { }, (result) => { });
                }
            });
        }

        /// <summary>
        /// Central handler for buttons, toolbar items, taps and timers. After an optional
        /// confirmation titled with the caption, a control with a webservice posts its fields as
        /// JSON and reacts to the reply; without one a few local actions are handled here and
        /// everything else goes to ExecuteAction with the current selection. Exceptions are
        /// reported and shown as in InitPage.
        /// </summary>
        private async void ButtonClick(ControlItem ctl, string postprefix = null)
        {
            try
            {

                // A null action is normalised so the string tests below can run.
                if (ctl.action == null) ctl.action = "";
                if (!string.IsNullOrEmpty(ctl.confirm))
                {
                    if (!await Page.DisplayAlert(ctl.caption, ctl.confirm, "Ja", "Nein")) return;
                }
                if (!string.IsNullOrEmpty(ctl.webservice))
                {
                    var fields = GetPostFields(postprefix);
                    // Only closing and chat-returning actions show the spinner and disable the
                    // buttons while posting.
                    bool showWaiting = (ctl.action == "#close" || ctl.action == "#closereload" || ctl.action == "#refreshchat");
                    if (showWaiting) ShowWaiting(true);
                    string post = JsonConvert.SerializeObject(fields);
                    Common.CallWebservice(Replace(ctl.webservice), post,
                        (result) =>
                        {
                            if (showWaiting) ShowWaiting(false);
                            if (result.StartsWith("ERROR:"))
                            {
                                var text = result.Substring(6);
                                var action = "";
                                if (text.Contains("|ACTION:"))
                                {
                                    action = text.Substring(text.IndexOf("|ACTION:") + 8);
                                    text = text.Substring(0, text.IndexOf("|ACTION:"));
                                }
                                Page.DisplayAlert("Fehler", text, "OK");
                                if (action != "")
                                {
                                    var itm = new ControlItem();
                                    itm.action = action;
                                    ExecuteAction(itm);
                                }
                                return;
                            }
                            // #refreshlistview uses the reply as the new list data instead of
                            // reading a result row.
                            if (ctl.action == "#refreshlistview")
                            {
                                var list = ListViewBuildList(result);
                                listview.ItemsSource = list;
                                return;
                            }
                            // #refreshchat closes this page and lets the opening page append the
                            // returned messages through RefreshChat.
                            if (ctl.action == "#refreshchat")
                            {
                                Page.Navigation.PopAsync();
                                if (parent != null) parent.RefreshChat(result);
                                return;
                            }
                            Dictionary<string, string> row;
                            // A reply that is not a JSON object of strings is shown raw and then
                            // treated as an empty row.
                            try
                            {
                                row = result == "" ? new Dictionary<string, string>() : JsonConvert.DeserializeObject<Dictionary<string, string>>(result);
                            }
                            catch (Exception)
                            {
                                row = new Dictionary<string, string>();
                                Page.DisplayAlert("?", result, "OK");
                            }
                            if (row.ContainsKey("ok")) Page.DisplayAlert("Hinweis", row["ok"], "OK");
                            // An "auswahl" key holds a JSON ListItem; its action, when present,
                            // replaces the control's action for good, and the item becomes the
                            // selection for ExecuteAction.
                            if (row.ContainsKey("auswahl"))
                            {
                                var itm = JsonConvert.DeserializeObject<ListItem>(row["auswahl"]);
                                if (itm != null && !string.IsNullOrEmpty(itm.action)) ctl.action = itm.action;
                                ExecuteAction(ctl, itm);
                                return;
                            }
                            // A login reply with a token stores it in token.txt and reloads the
                            // whole layout; login never goes on to the control's action.
                            if (ctl.webservice == "login")
                            {
                                if (row.ContainsKey("token"))
                                {
                                    App.token = row["token"];
                                    Common.Write("token.txt", App.token);
                                    main.LoadLayout();
                                }
                                return;
                            }
                            // saveprofil stores a returned token the same way but still runs the
                            // control's action afterwards.
                            if (ctl.webservice == "saveprofil")
                            {
                                if (row.ContainsKey("token"))
                                {
                                    App.token = row["token"];
                                    Common.Write("token.txt", App.token);
                                    main.LoadLayout();
                                }
                            }
                            ExecuteAction(ctl);
                        },
                        (result) =>
                        {
                            if (showWaiting) ShowWaiting(false);
                            // When the call fails, #refreshlistview falls back to Common.Read with
                            // the same webservice string and searches that data by the lower-cased
                            // "suche" field, so the list can still be filled and searched from
                            // stored data.
                            if (ctl.action == "#refreshlistview")
                            {
                                var json = Common.Read(Replace(ctl.webservice));
                                var suche = fields.ContainsKey("suche") ? fields["suche"].ToLower() : null;
                                var list = ListViewBuildList(json, suche);
                                listview.ItemsSource = list;
                                return;
                            }
                            Page.DisplayAlert("Fehler", result, "OK");
                            return;
                        });
                    return;
                }
                // "#refreshlistview:" followed by a name reads list data through Common.Read
                // without calling the server, searched by the lower-cased "suche" field.
                if (ctl.action.StartsWith("#refreshlistview:"))
                {
                    Dictionary<string, string> fields = GetPostFields();
                    var json = Common.Read(Replace(ctl.action.Substring("#refreshlistview:".Length)));
                    var suche = fields.ContainsKey("suche") ? fields["suche"].ToLower() : null;
                    var list = ListViewBuildList(json, suche);
                    listview.ItemsSource = list;
                    return;
                }
                if (ctl.action == "#cacheloeschen")
                {
                    main.CacheLoeschen();
                    await Page.Navigation.PopToRootAsync();
                    main.LoadLayout();
                    return;
                }
                // Writes every non-empty field as a key=value line, so host "a" and port "" give
                // "host=a\n", then reloads the configuration from that text and closes the page.
                if (ctl.action == "#saveconfig")
                {
                    var data = "";
                    foreach (var itm in GetPostFields())
                    {
                        if (!string.IsNullOrEmpty(itm.Value)) data += itm.Key + "=" + itm.Value + "\n";
                    }
                    Common.Write("config.txt", data);
                    main.configuration = new Ini(data);
                    await Page.Navigation.PopAsync();
                    return;
                }
                // Shows the sub-buttons registered under this name and hides every other one.
                if (ctl.action.StartsWith("#show:"))
                {
                    var name = ctl.action.Substring(6);
                    if (buttonsubs != null)
                        foreach (KeyValuePair<Button, string> button in buttonsubs)
                            button.Key.IsVisible = name == button.Value;
                    return;
                }
                // #badge followed by a number sets the app icon badge to it, so "#badge3" gives 3,
                // while plain "#badge" clears it.
                if (ctl.action.StartsWith("#badge"))
                {
                    if (ctl.action != "#badge")
                        Plugin.Badge.CrossBadge.Current.SetBadge(Convert.ToInt32(ctl.action.Substring(6)));
                    else
                        Plugin.Badge.CrossBadge.Current.ClearBadge();
                    return;
                }
                ExecuteAction(ctl, Auswahl);
            }
            catch (Exception e)
            {
                Common.CallWebservice("exeption:" + e.Message + "\r\n" + e.StackTrace, (result) => { }, (result) => { });
                ITelroRel d = DependencyService.Get<ITelroRel>();
                if (d != null) d.Alert("Fehler", e.Message);
            }
        }

        /// <summary>
        /// Called on the opening page after a child posted with #refreshchat; the reply's messages
        /// are appended behind a fresh day separator and the chat scrolls to its end.
        /// </summary>
        public void RefreshChat(string result)
        {
            var list = JsonConvert.DeserializeObject<List<ListItem>>(result);
            var vor = "";
            foreach (var itm in list)
            {
                ChatAddRow(itm, ref vor);
            }
            chat.ItemsSource = null;
            chat.ItemsSource = chatItems;
            ScrollToListViewEnd();
        }

        /// <summary>
        /// Interprets an action string after placeholder replacement, and empty or "-" does
        /// nothing. Special forms start with "#", ":", "&gt;", "DIAL:", "pdf:" or a URL scheme; any
        /// other text is taken as the name of a page to open. With checkconfirm and a confirm text,
        /// a prompt titled with the selection caption runs first.
        /// </summary>
        private async void ExecuteAction(ControlItem ctl, ListItem auswahl = null, bool checkconfirm = false)
        {
            if (checkconfirm && !string.IsNullOrEmpty(ctl.confirm))
            {
                if (!await Page.DisplayAlert(auswahl.caption, ctl.confirm, "Ja", "Nein")) return;
            }
            var action = Replace(ctl.action);
            if (!string.IsNullOrEmpty(action) && action != "-")
            {
                if (action == "#close")
                {
                    await Page.Navigation.PopAsync();
                }
                else
                if (action == "#closereload")
                {
                    await Page.Navigation.PopAsync();
                    // The opening page rebuilds fully, so it fetches its data again.
                    if (parent != null) parent.InitPage();
                }
                else
                if (action == "#closereloadlistview")
                {
                    await Page.Navigation.PopAsync();
                    // Passing 0 lets an "INFO:" reply replace the parent's whole stack instead of
                    // only its list.
                    if (parent != null) parent.ListViewWebservice(0);
                }
                else
                if (action == "#refreshstart")
                {
                    main.LoadLayout();
                }
                else
                if (action == "#top")
                {
                    await Page.Navigation.PopToRootAsync();
                    main.LoadLayout();
                }
                else
                if (action == "#exit")
                {
                    main.Exit();
                }
                else
                if (action == "#alert")
                {
                    ITelroRel d = DependencyService.Get<ITelroRel>();
                    // The control name is the alert title and its value the message.
                    if (d != null) d.Alert(ctl.name, ctl.value);
                }
                else
                if (action == "#logout")
                {
                    main.Logout();
                }
                else
                if (action == "#bildauswahl" || action == "#videoauswahl" || action == "#fileauswahl")
                {
                    // Picks a picture, video or document, copies it into memory in 16 KB chunks
                    // and stores it Base64-encoded in the post field named by art, with the file
                    // name in art plus "name" when that field exists. The target field must have
                    // been registered by a photo, upload, video or file control; only pictures get
                    // a preview, other picks clear it.
                    ShowWaiting(true);
                    FileResult f = null;
                    if (action == "#bildauswahl")
                        f = await MediaPicker.PickPhotoAsync();
                    if (action == "#videoauswahl")
                        f = await MediaPicker.PickVideoAsync();
                    if (action == "#fileauswahl")
                        f = await FilePicker.PickAsync(new PickOptions { PickerTitle = "Datei-Auswahl" });
                    if (f != null)
                    {
                        FileSelection fs = new FileSelection { filename = f.FileName, stream = await f.OpenReadAsync() };
                        byte[] buffer = new byte[16 * 1024];
                        MemoryStream ms = new MemoryStream();
                        int read;
                        while ((read = fs.stream.Read(buffer, 0, buffer.Length)) > 0)
                        {
                            ms.Write(buffer, 0, read);
                        }
                        fs.stream.Dispose();
                        // buttonvideo and buttonfile post into "video" or "file", all others into "foto".
                        var art = ctl.type == "buttonvideo" || ctl.type == "buttonfile" ? ctl.type.Substring(6) : "foto";
                        (postFields[art] as Entry).Text = Convert.ToBase64String(ms.ToArray());
                        var fotoname = postFields.ContainsKey(art + "name") ? postFields[art + "name"] as Entry : null;
                        if (fotoname != null) fotoname.Text = fs.filename;
                        // The stream is rewound so the preview reads the image from its start.
                        ms.Position = 0;
                        if (action == "#bildauswahl")
                            fotoimage.Source = ImageSource.FromStream(() => ms);
                        else
                        if (fotoimage != null)
                            fotoimage.Source = "";
                        if (lblFile != null)
                            lblFile.Text = fs.filename;

                    }
                    ShowWaiting(false);
                }
                else
                if (action == "#camera")
                {
                    // A null control puts TakePhoto into preview mode, where the photo is stored
                    // and shown but not posted.
                    TakePhoto(null);
                }
                else
                if (action == "#scan")
                {
                    // Pushes a full-screen scanner; the first result goes into the hidden entry
                    // registered under this control's name, which is then shown, and the scanner
                    // page is popped.
                    var scanPage = new ZXingScannerPage();
                    scanPage.DefaultOverlayTopText = "Align the barcode within the frame";
                    scanPage.DefaultOverlayBottomText = "xxx";
                    scanPage.IsScanning = true;
                    scanPage.Title = "Scan QrCode";
                    scanPage.OnScanResult += (result) =>
                    {
                        scanPage.IsScanning = false;

                        Device.BeginInvokeOnMainThread(async () =>
                        {
                            var entry = postFields[ctl.name] as Entry;
                            entry.Text = result.Text;
                            entry.IsVisible = true;
                            await Page.Navigation.PopAsync();
                        });
                    };
                    await Page.Navigation.PushAsync(scanPage);
                }
                else
                if (action == "#reloadlistview")
                {
                    ListViewWebservice();
                }
                else
                if (action.StartsWith("#openfile:"))
                {
                    // Needs file-system permission; the file is downloaded into the Dateien
                    // download folder under a name parsed from the query and kept in that folder
                    // by CombineInFolder, then handed to the system to open.
                    var dep = DependencyService.Get<ITelroRel>();
                    if (dep.HasPermissionFilesystem())
                    {
                        string url = action.Substring(10);
                        Common.Parse(ref url, "&file=");
                        var filetype = Common.Parse(ref url, "&type=");
                        string tmpfile = CombineInFolder(dep.GetDownloadPath("Dateien"), filetype);
                        ShowWaiting(true);
                        Common.DownloadFile(Common.GetUri("action=" + action.Substring(10)), tmpfile,
                            () =>
                            {
                                Launcher.OpenAsync(new OpenFileRequest
                                {
                                    File = new ReadOnlyFile(tmpfile)
                                });
                                ShowWaiting(false);
                            },
                             () =>
                             {
                                 ShowWaiting(false);
                                 Page.DisplayAlert("Fehler", "Download nicht möglich", "OK");
                             }
                             );
                    }
                    else
                        await Page.DisplayAlert("Fehler", "Zugriff auf Dateisystem nicht erlaubt", "OK");
                }
                else
                    if (action.StartsWith(":"))
                {
                    // Cancelling and replacing App.cts signals work tied to the old token before
                    // this page switches definition in place; title and toolbar follow the new
                    // definition.
                    App.cts.Cancel();
                    App.cts = new CancellationTokenSource();
                    pageitem = Common.GetPage(action.Substring(1));
                    if (auswahl != null) Auswahl = auswahl;
                    Page.Title = Replace(pageitem.caption);
                    Page.ToolbarItems.Clear();
                    AddToolbarItems(pageitem.menu, ToolbarItemOrder.Primary);
                    AddToolbarItems(pageitem.context, ToolbarItemOrder.Secondary);
                    InitPage();
                    return;
                }
                else
                    if (action.StartsWith(">"))
                {
                    // The same in-place switch as ":", but the current title and toolbar items
                    // stay.
                    App.cts.Cancel();
                    App.cts = new CancellationTokenSource();
                    pageitem = Common.GetPage(action.Substring(1));
                    if (auswahl != null) Auswahl = auswahl;
                    InitPage();
                }
                else
                    if (action.StartsWith("https://") || action.StartsWith("http://"))
                {
                    // A URL opens in a new web page, pushed when the detail page navigates and
                    // otherwise set as the new detail page.
                    var contentPage = new ContentPage();
                    contentPage.Title = string.IsNullOrEmpty(ctl.caption)
                        ? string.IsNullOrEmpty(auswahl.caption) ? "" : auswahl.caption
                        : ctl.caption;
                    var stackLayout = new StackLayout();
                    var web = GetWebView();
                    web.Source = action;
                    stackLayout.Children.Add(web);
                    contentPage.Content = stackLayout;
                    if (main.Detail is NavigationPage)
                        await Page.Navigation.PushAsync(contentPage);
                    else
                        main.Detail = contentPage;
                }
                else
                    if (action.StartsWith("#html:"))
                {
                    // Replaces this page's content with a back button and a web view of the rest
                    // of the action; the back button rebuilds the current definition through a ">"
                    // action.
                    var contentPage = new ContentPage();
                    contentPage.Title = string.IsNullOrEmpty(ctl.caption)
                        ? string.IsNullOrEmpty(auswahl.caption) ? "" : auswahl.caption
                        : ctl.caption;
                    var stack = new StackLayout();
                    var button = GetButton("zurück");
                    button.Clicked += (sender, e) =>
                    {
                        ButtonClick(new ControlItem { action = ">" + pageitem.name });
                    };
                    stack.Children.Add(button);
                    var web = GetWebView();
                    if (auswahl != null) Auswahl = auswahl;
                    web.Source = Replace(action.Substring(6));

                    stack.Children.Add(web);
                    (Page as ContentPage).Content = stack;
                }
                else
                    if (action.StartsWith("pdf:"))
                {
                    Common.OpenUrl(action.Substring(4));
                }
                else
                    if (action.StartsWith("DIAL:"))
                {
                    // DIAL:n dials the n-th "~"-separated number of the selection, so "DIAL:1"
                    // with "111~222" dials "222".
                    var numbers = Auswahl.dial.Split('~');
                    var pos = Convert.ToInt32(action.Substring(5));
                    ITelroRel d = DependencyService.Get<ITelroRel>();
                    if (d != null) d.Dial(numbers[pos]);
                }
                else
                    OpenPage(action, auswahl);
            }
        }

        /// <summary>
        /// Takes a photo, limited to the pixel size in ctl.value when one is given, and stores it
        /// Base64-encoded in the foto field, which must already be registered. Without a control
        /// the photo goes to the preview; with one that control is clicked so the photo is posted
        /// at once. The camera file is deleted afterwards and the spinner covers the capture.
        /// </summary>
        private async void TakePhoto(ControlItem ctl)
        {
            await CrossMedia.Current.Initialize();
            if (!CrossMedia.Current.IsCameraAvailable || !CrossMedia.Current.IsTakePhotoSupported)
            {
                await Page.DisplayAlert("Info", "keine Kamera verfügbar", "OK");
            }
            else
            {
                ShowWaiting(true);
                var options = new Plugin.Media.Abstractions.StoreCameraMediaOptions
                {
                    SaveToAlbum = false
                };
                if (ctl != null && !string.IsNullOrEmpty(ctl.value))
                {
                    options.PhotoSize = Plugin.Media.Abstractions.PhotoSize.MaxWidthHeight;
                    options.MaxWidthHeight = Convert.ToInt32(ctl.value);
                }
                var photo = await CrossMedia.Current.TakePhotoAsync(options);
                if (photo != null)
                {
                    var s = photo.GetStream();
                    if (s != null)
                    {
                        byte[] buffer = new byte[16 * 1024];
                        MemoryStream ms = new MemoryStream();
                        int read;
                        while ((read = s.Read(buffer, 0, buffer.Length)) > 0)
                        {
                            ms.Write(buffer, 0, read);
                        }
                        s.Dispose();

                        (postFields["foto"] as Entry).Text = Convert.ToBase64String(ms.ToArray());
                        if (ctl == null)
                        {
                            ms.Position = 0;
                            fotoimage.Source = ImageSource.FromStream(() => ms);
                        }
                        else
                        {
                            ButtonClick(ctl);
                        }
                        if (File.Exists(photo.Path)) File.Delete(photo.Path);
                    }
                }
                ShowWaiting(false);
            }
        }

        /// <summary>
        /// Opens a page definition by name with this page as its parent. When both the target and
        /// the current page are static tabs, it switches to the target tab instead of opening a new
        /// page.
        /// </summary>
        private async void OpenPage(string pagename, ListItem auswahl)
        {
            var pItem = Common.GetPage(pagename);
            if (pItem != null)
            {
                if (main.statictabs != null && main.statictabs.Contains(pItem.name) && main.statictabs.Contains(pageitem.name))
                {
                    var p = main.statictabs.IndexOf(pItem.name);
                    main.statictab.CurrentPage = main.statictab.Children[p];
                    return;
                }
                var page = main.CreatePage(pItem, this, auswahl, null, AccountID);
                // Pushes when the detail page supports navigation, otherwise replaces the detail
                // page.
                if (main.Detail is NavigationPage)
                    await Page.Navigation.PushAsync(page);
                else
                    main.Detail = page;
            }
            else
            {
                await Page.DisplayAlert("Fehler", "Seite " + pagename + " nicht gefunden", "OK");
            }
        }

        private void ScrollToListViewEnd()
        {
            // An empty chat is left unscrolled.
            if (chatItems.Count > 0) ScrollToListViewPos(chatItems.Count - 1);
        }

        /// <summary>
        /// Scrolls one second later, giving the list time to render new rows; pos must be a valid
        /// index into chatItems at that moment.
        /// </summary>
        private void ScrollToListViewPos(int pos)
        {
            Device.StartTimer(TimeSpan.FromSeconds(1), () =>
            {
                chat.ScrollTo(chatItems[pos], ScrollToPosition.MakeVisible, false);
                return false;
            });
        }

        /// <summary>
        /// Turns a JSON list of ListItem into display-ready items: missing captions and details
        /// become empty, colours are precomputed from each item's color string, and items failing a
        /// given search are dropped. Any exception yields a one-item list describing the error,
        /// which is also reported together with the JSON.
        /// </summary>
        private List<ListItem> ListViewBuildList(string json, string suche = null)
        {
            EventCollection events = Cal != null ? new EventCollection() : null;
            // With a calendar attached the search is always today's date.
            if (Cal != null) suche = DateTime.Now.ToString("dd.MM.yyyy");
            var daten = new List<ListItem>();
            try
            {
                if (!string.IsNullOrEmpty(json))
                {
                    var results = JsonConvert.DeserializeObject<List<ListItem>>(json);
                    bool fetchIcons = false;
                    // The search is split on spaces and every word must occur in the lower-cased
                    // caption or details, so "rot bl" keeps an item captioned "Rotes Blatt"; the
                    // words are compared as given, which is why callers lower-case the search.
                    var suchen = string.IsNullOrEmpty(suche) ? null : suche.Split(' ');
                    foreach (var itm in results)
                    {
                        if (itm.caption == null) itm.caption = "";
                        if (itm.details == null) itm.details = "";
                        // With a calendar, every "|"-separated date in extra4 becomes an event
                        // day, parsed with DateTime.Parse; dates are collected even from items the
                        // search then drops.
                        if (Cal != null && !string.IsNullOrEmpty(itm.extra4))
                        {
                            foreach (var date in itm.extra4.Split('|'))
                            {
                                var d = DateTime.Parse(date);
                                if (!events.ContainsKey(d))
                                    events.Add(d, new List<string>());
                            }
                        }
                        if (!string.IsNullOrEmpty(suche))
                        {
                            bool ok = true;
                            foreach (string wort in suchen)
                                if (!string.IsNullOrEmpty(wort.Trim()))
                                    if (!itm.caption.ToLower().Contains(wort.Trim()) && !itm.details.ToLower().Contains(wort.Trim()))
                                    {
                                        ok = false;
                                        break;
                                    }
                            if (!ok) continue;
                        }

                        // color holds comma-separated hex values for caption, details and
                        // background, so "#FF0000,,#EEEEEE" gives a red caption, default details
                        // and a light background.
                        itm.captioncolor = GetItemColor(itm.color, AppColors.Text, 0);
                        itm.detailscolor = GetItemColor(itm.color, AppColors.Text, 1);
                        itm.backgroundcolor = GetItemColor(itm.color, AppColors.Back, 2);
                        // Icons without a slash are tinted with the text colour; icons with a
                        // slash keep their own colours.
                        if (itm.icon == null || !itm.icon.Contains("/"))
                            itm.tintcolor = AppColors.Text;
                        else
                            itm.tintcolor = Color.Transparent;
                        itm.selectedcolor = itm.backgroundcolor;

                        if (!string.IsNullOrEmpty(itm.swipecolor1)) itm.swipecolor1c = GetItemColor(itm.swipecolor1, Color.LightGray);
                        if (!string.IsNullOrEmpty(itm.swipecolor2)) itm.swipecolor2c = GetItemColor(itm.swipecolor2, Color.LightGray);
                        if (!string.IsNullOrEmpty(itm.swipecolor3)) itm.swipecolor3c = GetItemColor(itm.swipecolor3, Color.LightGray);

                        daten.Add(itm);
                    }
                    if (fetchIcons)
                    {
                        Task t = new Task(() =>
                        {
                            foreach (var itm in daten)
                            {
                                if (itm.icon.StartsWith("http"))
                                    itm.icon = GetImageFile(itm.icon, "Icons");
                            }
                        });
                        t.Start();
                    }
                }
                // The calendar receives its events once and is then detached, so later loads
                // search normally.
                if (Cal != null)
                {
                    Cal.Events = events;
                    Cal = null;

                }
            }
            catch (Exception e)
            {
                ListItem itm = new ListItem();
                itm.caption = "Fehler";
                itm.details = e.Message;
                Common.CallWebservice("exeption:" + json + "\r\n" + e.Message + "\r\n" + e.StackTrace, (result) => { }, (result) => { });
                daten.Add(itm);
            }

            return daten;
        }

        /// <summary>
        /// Accepts a hex string or a ControlItem's color. pos -1 uses the whole string, otherwise
        /// the pos-th comma-separated part; missing, empty or unparsable parts fall back to
        /// defaultcolor. With "#FF0000,,#00FF00", pos 0 is red, pos 1 and pos 3 give the default
        /// and pos 2 is green.
        /// </summary>
        private Color GetItemColor(object parameter, Color defaultcolor, int pos = -1)
        {
            if (parameter == null) return defaultcolor;
            string txt;
            if (parameter is string)
            {
                txt = parameter as string;
            }
            else if (parameter is ControlItem)
            {
                txt = (parameter as ControlItem).color;
            }
            else return defaultcolor;
            if (string.IsNullOrEmpty(txt)) return defaultcolor;
            try
            {
                if (pos == -1)
                {
                    if (txt != "") return Color.FromHex(txt);
                }
                else
                {
                    var itms = txt.Split(',');
                    if (itms.Length > pos)
                        if (!string.IsNullOrEmpty(itms[pos])) return Color.FromHex(itms[pos]);
                }
            }
            catch (Exception)
            {
            }
            return defaultcolor;
        }

        /// <summary>
        /// Returns the path of the file named after the URL's last segment in the subpfad download
        /// folder, or null when that file does not exist.
        /// </summary>
        private string GetImageFileName(string url, string subpfad)
        {
            ITelroRel dep = DependencyService.Get<ITelroRel>();
            string s = url;
            while (s.Contains("/")) s = s.Substring(s.IndexOf("/") + 1);
            string f = Path.Combine(dep.GetDownloadPath(subpfad), s);
            if (Common.Exists(f)) return f;
            return null;
        }

        /// <summary>
        /// Returns the local path for a URL, downloading it synchronously when missing. The name is
        /// the last path segment; a segment starting with "?" is reduced through Common.Parse
        /// around "id=" and given a .jpg extension. Download failures are reported but the path is
        /// still returned, and without file-system permission the result is "".
        /// </summary>
        private string GetImageFile(string url, string subpfad)
        {
            ITelroRel dep = DependencyService.Get<ITelroRel>();
            if (!dep.HasPermissionFilesystem()) return "";
            string s = url;
            while (s.Contains("/")) s = s.Substring(s.IndexOf("/") + 1);
            if (s.StartsWith("?"))
            {
                Common.Parse(ref s, "id=");
                s += ".jpg";
            }
            string f = GetFilename(subpfad, s);
            if (!Common.Exists(f))
            {
                try
                {
                    WebClient webClient = new WebClient();
                    webClient.DownloadFile(url, f);
                }
                catch (Exception e)
                {
                    Common.CallWebservice("exeption:" + e.Message + "\r\n" + e.StackTrace, (result) => { }, (result) => { });
                }
            }
            return f;
        }

        /// <summary>
        /// Adds the rows for one message: a day separator when the first ten caption characters
        /// differ from vor, then an info row for link "i" or a bubble, any invitation buttons and
        /// an attached picture. Messages with details "#-" are skipped, and every other caption
        /// needs at least ten characters.
        /// </summary>
        private void ChatAddRow(ListItem itm, ref string vor)
        {
            if (itm.details == "#-") return;
            if ((vor == "") || (vor != itm.caption.Substring(0, 10))) AddTextToChat(null, itm.caption.Substring(0, 10));
            vor = itm.caption.Substring(0, 10);
            if (itm.link == "i")
            {
                AddTextToChat(itm, itm.details);
                return;
            }

            var nachricht = itm.details;
            string bild = null;
            // A "#BILD:name|text" body splits into the picture name and the text after the first
            // "|".
            if (nachricht.StartsWith("#BILD:"))
            {
                bild = nachricht.Substring(6, nachricht.IndexOf('|') - 6);
                nachricht = nachricht.Substring(nachricht.IndexOf('|') + 1);
            }
            // An "l" in the link flags gives typ "l" with the other side's colour, otherwise typ
            // "r" with the own colour.
            bool links = itm.link.Contains("l");
            FormattedString fs = new FormattedString();
            // Caption text after the first ten characters forms the small header line of the
            // bubble.
            if (!string.IsNullOrEmpty(itm.caption) && itm.caption.Length > 10) fs.Spans.Add(AddSpan(itm.caption.Substring(10).Trim(), 14, links ? "" : "r", AppColors.ChatDate));
            if (itm.link.Contains("u")) fs.Spans.Add(AddSpan(" - NEUE NACHRICHT!", 16, "b", AppColors.ChatNewMark));
            if (!string.IsNullOrEmpty(nachricht))
            {
                fs.Spans.Add(AddSpan("\n", 18));
                foreach (var section in ProcessString(nachricht))
                {
                    fs.Spans.Add(AddSpan(section));
                }
            }
            AddFormatToChat(itm, fs, links ? "l" : "r");
            // Only button controls whose webservice starts with "einladungannehmen" become chat
            // buttons.
            if (itm.controls != null && itm.controls.Count > 0)
            {
                foreach (var ctl in itm.controls)
                    if (ctl.type == "button")
                        if (ctl.webservice.StartsWith("einladungannehmen")) AddButtonToChat(itm, ctl);
            }

            if (bild != null)
            {
                // The preview is requested at the screen width minus 160 and shown 200 high;
                // tapping it opens the full image under bilder/.
                Uri u = new Uri(Common.Url + "?bild=" + bild + "&width=" + (Application.Current.MainPage.Width - 160).ToString());
                Uri v = new Uri(Common.Url + "bilder/" + bild);
                var img = GetImage(u, v, "Chat-Bilder", bild, 200);
                AddImageToChat(itm, img, v);
            }
        }

        /// <summary>
        /// On platforms other than iOS a .nomedia file is created in the folder, which keeps
        /// Android's media scanner from listing the files stored there.
        /// </summary>
        private string GetFilename(string subpfad, string filename)
        {
            ITelroRel dep = DependencyService.Get<ITelroRel>();

            var path = dep.GetDownloadPath(subpfad);
            if (!Common.iOS)
            {
                var nomedia = Path.Combine(path, ".nomedia");
                if (!Common.Exists(nomedia)) Common.Write(nomedia, "");
            }
            return CombineInFolder(path, filename);
        }

        /// <summary>
        /// Returns folder plus name when that resolves inside folder, otherwise joins only the file
        /// name part. With folder "/d/Icons", "a.jpg" gives "/d/Icons/a.jpg", while "../x.jpg"
        /// resolves to "/d/x.jpg" outside the folder and so yields "/d/Icons/x.jpg". An empty
        /// folder takes the current directory as its root.
        /// </summary>
        private static string CombineInFolder(string folder, string name)
        {
            var combined = Path.Combine(folder, name);
            // The trailing separator keeps a sibling such as "/d/Icons2" from passing the prefix
            // check.
            var root = Path.GetFullPath(string.IsNullOrEmpty(folder) ? "." : folder)
                .TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
            if (Path.GetFullPath(combined).StartsWith(root, StringComparison.Ordinal)) return combined;
            return Path.Combine(folder, Path.GetFileName(name));
        }

        /// <summary>
        /// Builds an image from the local file for filename, downloading the preview URL
        /// synchronously first when the file is missing. A full URL adds a tap that opens it,
        /// handler is attached to SizeChanged when given, and a height above 0 fixes the height.
        /// </summary>
        private Image GetImage(Uri uriPreview, Uri uriFull, string subpfad, string filename, long height, EventHandler handler = null)
        {
            var f = GetFilename(subpfad, filename);
            var image = new Image();
            image.Aspect = Aspect.AspectFit;
            if (height > 0) image.MinimumHeightRequest = height;
            if (height > 0) image.HeightRequest = height;
            image.HorizontalOptions = LayoutOptions.FillAndExpand;
            image.VerticalOptions = LayoutOptions.FillAndExpand;
            TapGestureRecognizer tgr = null;
            if (uriFull != null)
            {
                tgr = new TapGestureRecognizer();
                tgr.Tapped += (s, e) => { Common.OpenUrl(uriFull); };

            }
            if (Common.Exists(f))
            {
                image.Source = ImageSource.FromFile(f);
                if (handler != null) image.SizeChanged += handler;
                if (uriFull != null) image.GestureRecognizers.Add(tgr);
            }
            else
            {
                Common.Download(uriPreview.AbsoluteUri, f);
                image.Source = ImageSource.FromFile(f);
                if (handler != null) image.SizeChanged += handler;
                if (uriFull != null) image.GestureRecognizers.Add(tgr);
            }
            return image;
        }


        /// <summary>
        /// Rows carry their message id for the template command. With chatInsert n above 0 the row
        /// goes to index n - 1 and n grows, so successive inserts keep their order.
        /// </summary>
        private void AddToChat(ChatItem itm)
        {
            if (itm.Item != null) itm.id = itm.Item.id;
            if (chatInsert == 0)
                chatItems.Add(itm);
            else
            {
                chatItems.Insert(chatInsert - 1, itm);
                chatInsert++;
            }
        }

        /// <summary>
        /// Plain 12-point row with typ "", used for day separators and info lines; the text is also
        /// kept in Vor for the duplicate check in ChatWeitereLaden.
        /// </summary>
        private void AddTextToChat(ListItem listitem, string txt)
        {
            FormattedString fs = new FormattedString();
            fs.Spans.Add(AddSpan(txt, 12));
            AddFormatToChat(listitem, fs, "", txt);
        }

        /// <summary>
        /// Wraps formatted text in a chat row; typ "l" and "r" pick the other and own bubble
        /// colours, and any other typ keeps the default.
        /// </summary>
        private void AddFormatToChat(ListItem listitem, FormattedString fs, string typ, string vor = null)
        {
            var itm = new ChatItem();
            itm.Typ = typ;
            itm.Text = fs;
            itm.Vor = vor;
            itm.Item = listitem;
            if (typ == "l") itm.Color = AppColors.ChatOther;
            if (typ == "r") itm.Color = AppColors.ChatMe;
            AddToChat(itm);
        }

        /// <summary>
        /// Picture row with typ "i"; FullUrl offers the option to open the picture in ChatAction
        /// and keeps the row reachable through the template command.
        /// </summary>
        private void AddImageToChat(ListItem listitem, Image img, Uri fullUrl)
        {
            var itm = new ChatItem();
            itm.Typ = "i";
            itm.Image = img;
            itm.FullUrl = fullUrl;
            itm.Item = listitem;
            AddToChat(itm);
        }

        /// <summary>
        /// Button row with typ "b" whose command can always run and clicks the control.
        /// </summary>
        private void AddButtonToChat(ListItem listitem, ControlItem ctl)
        {
            var itm = new ChatItem();
            itm.Typ = "b";
            itm.ButtonText = ctl.caption;
            itm.Command = new Command(() => ButtonClick(ctl), () => { return true; });
            itm.Item = listitem;
            AddToChat(itm);
        }

        /// <summary>
        /// setStandard marks a field caption, bold with a top margin on iOS. Colours come from the
        /// control's color string, position 0 for text and 1 for background, and the text doubles
        /// as accessibility help text.
        /// </summary>
        private Label GetLabel(string text = null, bool setStandard = false, bool center = false, ControlItem ctl = null)
        {
            var label = new Label();
            if (text != null) label.Text = text;
            if (setStandard) label.FontAttributes = Common.iOS ? FontAttributes.Bold : FontAttributes.None;
            if (setStandard) label.Margin = new Thickness(0, Common.iOS ? 10 : 0, 0, 0);
            if (center) label.HorizontalOptions = LayoutOptions.Center;
            label.TextColor = GetItemColor(ctl, AppColors.LabelText, 0);
            label.BackgroundColor = GetItemColor(ctl, AppColors.Back, 1);
            Common.SetFont(label);
            AutomationProperties.SetIsInAccessibleTree(label, true);
            AutomationProperties.SetHelpText(label, text);
            return label;
        }

        /// <summary>
        /// Centred, word-wrapped label in the app text and background colours.
        /// </summary>
        private Label GetLabelCenter(string text)
        {
            var label = new Label();
            label.LineBreakMode = LineBreakMode.WordWrap;
            label.Margin = new Thickness(3);
            label.Text = text;
            label.HorizontalTextAlignment = TextAlignment.Center;
            label.TextColor = AppColors.Text;
            label.BackgroundColor = AppColors.Back;
            Common.SetFont(label);
            return label;
        }

        /// <summary>
        /// Text and background colours come from positions 0 and 1 of the control's color string;
        /// for one configured URL buttons get rounded corners.
        /// </summary>
        private Button GetButton(string caption, ControlItem ctl = null)
        {
            var btn = new Button();
            btn.Text = caption;
            AutomationProperties.SetIsInAccessibleTree(btn, true);
            AutomationProperties.SetHelpText(btn, btn.Text);
            btn.TextColor = GetItemColor(ctl, AppColors.ButtonText, 0);
            btn.BackgroundColor = GetItemColor(ctl, AppColors.ButtonBack, 1);
            Common.SetFont(btn);

            if (Config.Url.Contains("Club_Sample")) btn.CornerRadius = 10;

            return btn;
        }

        /// <summary>
        /// art letters pick the weight: "b" bold and "i" italic, and with both the italic
        /// assignment comes last and wins. Without a colour the chat text colour is used.
        /// </summary>
        private Span AddSpan(string text, int fontsize, string art = "", Color? color = null)
        {
            var span = new Span();
            span.Text = text;
            span.FontSize = fontsize;
            Common.SetFont(span);
            if (art.Contains("b")) span.FontAttributes = FontAttributes.Bold;
            if (art.Contains("i")) span.FontAttributes = FontAttributes.Italic;
            if (color != null)
                span.ForegroundColor = color.Value;
            else
                span.ForegroundColor = AppColors.ChatText;
            return span;
        }
        public IList<StringSection> ProcessString(string rawText)
        {
            rawText = rawText.Replace("<A", "<a").Replace("</A", "</a");
            var matchCollection = Regex.Matches(rawText, @"(<a.*?>.*?</a>)", RegexOptions.Singleline);
            IList<StringSection> sections = new List<StringSection>();
            int start = 0;
            foreach (Match match in matchCollection)
            {
                if (match.Index > start) ProcessStringText(ref sections, rawText.Substring(start, match.Index - start));
                start = match.Index + match.Length;
                sections.Add(new StringSection(Regex.Replace(match.Value, "<.*?>", string.Empty), Regex.Match(match.Value, "(?<=href=\\\")[\\S]+(?=\\\")").Value));
            }
            if (start < rawText.Length) ProcessStringText(ref sections, rawText.Substring(start));
            return sections;
        }
        private void ProcessStringText(ref IList<StringSection> sections, string text)
        {
            while (text.Length > 0)
            {
                int pos = GetFirst(text, new string[] { "http://", "https://" }, 0);
                if (pos < 0)
                {
                    sections.Add(new StringSection(text));
                    break;
                }
                if (pos > 0) sections.Add(new StringSection(text.Substring(0, pos)));
                var next = GetFirst(text, new string[] { " ", "\r", "\n", "<" }, pos);
                var link = next < 0 ? text.Substring(pos) : text.Substring(pos, next - pos);
                text = next < 0 ? "" : text.Substring(next);
                sections.Add(new StringSection(link, link));
            }
        }
        /// <summary>
        /// Smallest index at or after startPos of any needle, or -1 when none occurs.
        /// </summary>
        private int GetFirst(string text, string[] find, int startPos = 0)
        {
            int pos = -1;
            foreach (var s in find)
            {
                var p = text.IndexOf(s, startPos);
                if (p >= 0)
                {
                    if (p < pos || pos == -1) pos = p;
                }
            }
            return pos;
        }

        /// <summary>
        /// 18-point chat text; link sections get the link colour and a tap that opens their URL.
        /// </summary>
        private Span AddSpan(StringSection section)
        {
            var span = new Span();
            span.Text = section.Text;
            span.FontSize = 18;
            Common.SetFont(span);
            span.ForegroundColor = AppColors.ChatText;
            if (!string.IsNullOrEmpty(section.Link))
            {
                span.GestureRecognizers.Add(new TapGestureRecognizer()
                {
                    Command = new Command<string>((url) =>
                    {
                        Common.OpenUrl(url);
                    }),
                    CommandParameter = section.Link
                });
                span.TextColor = AppColors.ChatLink;
            }
            return span;
        }

        /// <summary>
        /// Resolves placeholders in definition text: first MainPage.Replace with the selection,
        /// then #ACCOUNTID#, #CONFIG# and #INFO#, then each #FIELD:name# with that field's current
        /// value or "". "id=#FIELD:menge#" with menge "3" gives "id=3", and null gives "".
        /// </summary>
        private string Replace(string txt)
        {
            if (txt == null) return "";
            txt = MainPage.Replace(txt, Auswahl);
            txt = txt.Replace("#ACCOUNTID#", AccountID.ToString());
            txt = txt.Replace("#CONFIG#", main.configuration.Text());
            // #INFO# is only computed when used, since GetInfo probes folders and files.
            if (txt.Contains("#INFO#")) txt = txt.Replace("#INFO#", GetInfo());
            if (txt.Contains("#FIELD:"))
            {
                var fields = GetPostFields();
                string newTxt = "";
                // Each pass moves the text before one #FIELD: marker plus that field's value into
                // newTxt; whatever remains of txt after the last marker is appended after the
                // loop.
                while (txt.Contains("#FIELD:"))
                {
                    var h = Common.Parse(ref txt, "#FIELD:");
                    var f = Common.Parse(ref txt, "#");
                    var v = fields.ContainsKey(f) ? fields[f] : "";
                    newTxt += h + v;
                }
                txt = newTxt + txt;
            }
            return txt;
        }

        /// <summary>
        /// Assembles a diagnostic HTML text with the push token, the app and download folders and
        /// the offline files with their sizes. Each probe has its own try, so a failure shows its
        /// message in place of the value.
        /// </summary>
        private string GetInfo()
        {
            string pushtoken;
            string configpath;
            string downloadpath1;
            string downloadpath2;
            string downloadpath3;
            ITelroRel dep = DependencyService.Get<ITelroRel>();
            try { pushtoken = dep == null ? "NULL" : Common.Read("pushtoken.txt"); }
            catch (Exception e) { pushtoken = e.Message; }

            try { configpath = dep == null ? "NULL" : dep.GetDownloadPath("Dateien", 0); }
            catch (Exception e) { configpath = e.Message; }

            try { downloadpath1 = dep == null ? "NULL" : dep.GetDownloadPath("Dateien", 1); }
            catch (Exception e) { downloadpath1 = e.Message; }

            try { downloadpath2 = dep == null ? "NULL" : dep.GetDownloadPath("Dateien", 2); }
            catch (Exception e) { downloadpath2 = e.Message; }

            try { downloadpath3 = dep == null ? "NULL" : dep.GetDownloadPath("Dateien", 3); }
            catch (Exception e) { downloadpath3 = e.Message; }

            var txt = "<B>Push-Token:</B><BR>" + pushtoken + "<BR>";
            txt += "<BR>";
            txt += "<B>App-Verzeichnis:</B><BR>";
            txt += Common.ConfigPath + " (" + (Directory.Exists(Common.ConfigPath) ? "existiert" : "existiert nicht") + ")<BR>";
            txt += "<BR>";
            txt += "<B>Download-Verzeichnis:</B><BR>";
            txt += configpath + " (" + (Directory.Exists(configpath) ? "existiert" : "existiert nicht") + ")<BR>";
            try
            {
                if (!Common.iOS)
                {
                    var f = Path.Combine(dep.GetDownloadPath("Icons"), ".nomedia");
                    txt += f + " (" + (Common.Exists(f) ? "existiert" : "existiert nicht") + ")<BR>";
                }
                txt += "<BR>";
                if (downloadpath1 != "") txt += "#1 " + downloadpath1 + " (" + (Directory.Exists(downloadpath1) ? "existiert" : "existiert nicht") + ")<BR>";
                if (downloadpath2 != "") txt += "#2 " + downloadpath2 + " (" + (Directory.Exists(downloadpath2) ? "existiert" : "existiert nicht") + ")<BR>";
                if (downloadpath3 != "") txt += "#3 " + downloadpath3 + " (" + (Directory.Exists(downloadpath3) ? "existiert" : "existiert nicht") + ")<BR>";
                txt += "<BR>";
                txt += "<B>Offline-Dateien:</B> " + Common.ConfigPath + " (" + (Directory.Exists(Common.ConfigPath) ? "existiert" : "existiert nicht") + ")<BR>";
                var files = new DirectoryInfo(Common.ConfigPath).GetFiles();
                foreach (var file in files) txt += file.Name + " (" + file.Length.ToString() + ")<BR>";
            }
            catch (Exception e)
            {
                txt += e.Message;
            }
            return txt;
        }

        /// <summary>
        /// Returns null to hide a control, "" to show it, or extra text to show with it. "#ifgeo"
        /// and "#ifnotgeo" depend on a known device position, and a DIAL:n action shows only when
        /// the selection has a non-empty n-th "~" number, which is returned. Otherwise a control
        /// status is matched against the selection's "|"-separated statuses and shows when any
        /// occurs in it: "A,B" against "C|B" shows, and an empty selection status matches every
        /// control status.
        /// </summary>
        private string IsActionVisible(ControlItem ctl)
        {
            if (ctl.status == "#ifgeo" || ctl.status == "#ifnotgeo")
            {
                var geo = Common.geopos != null && Common.geopos.Contains(",");
                if ((ctl.status == "#ifgeo" && geo) || (ctl.status == "#ifnotgeo" && !geo)) return "";
                return null;
            }
            if (ctl.action != null && ctl.action.StartsWith("DIAL:"))
            {
                if (Auswahl != null && !string.IsNullOrEmpty(Auswahl.dial))
                {
                    var dial = Auswahl.dial.Split('~');
                    var p = Convert.ToInt32(ctl.action.Substring(5));
                    if (dial.Length > p && !string.IsNullOrEmpty(dial[p]))
                    {
                        return dial[p];
                    }
                }
                return null;
            }
            if (!string.IsNullOrEmpty(ctl.status) && Auswahl != null && Auswahl.status != null)
            {
                var stati = Auswahl.status.Split('|');
                bool ok = false;
                foreach (var s in stati) ok = ok || ctl.status.Contains(s);
                if (!ok) return null;
            }
            return "";
        }

        /// <summary>
        /// Adds one toolbar item per visible control, with a dial number appended after ": ";
        /// non-iOS platforms use Clicked and iOS a Command.
        /// </summary>
        private void AddToolbarItems(List<ControlItem> list, ToolbarItemOrder order)
        {
            if (list != null)
                foreach (var ctl in list)
                {
                    var s = IsActionVisible(ctl);
                    if (s != null)
                    {
                        if (s != "") s = ": " + s;
                        var mi = new ToolbarItem();
                        mi.Text = ctl.caption + s;
                        if (!string.IsNullOrEmpty(ctl.icon)) mi.IconImageSource = ctl.icon;
                        mi.Order = order;
                        if (!Common.iOS)
                            mi.Clicked += (sender, e) => ButtonClick(ctl);
                        else
                            mi.Command = new Command((par) => ButtonClick(ctl));
                        Page.ToolbarItems.Add(mi);
                    }
                }
        }

        /// <summary>
        /// Shows or hides the spinner and disables or re-enables the buttons placed directly in the
        /// stack; buttons inside grids or nested layouts keep their state.
        /// </summary>
        private void ShowWaiting(bool show)
        {
            if (waiting != null)
            {
                waiting.IsVisible = show;
                waiting.IsRunning = show;
            }
            if (stackLayout != null)
            {
                foreach (var child in stackLayout.Children)
                {
                    if (child is Button) (child as Button).IsEnabled = !show;
                }
            }
        }

        /// <summary>
        /// Large size requests let the web view fill its layout. mailto: links open the mail
        /// composer with the text after the first seven characters as address, tel: links open the
        /// dialer, and both cancel the navigation while all others proceed.
        /// </summary>
        public static WebView GetWebView()
        {
            var web = new WebView();
            web.BackgroundColor = AppColors.Back;
            web.WidthRequest = 1000;
            web.HeightRequest = 2000;
            web.Navigating += (sender, e) => {
                if (e.Url.ToLower().Contains("mailto:"))
                {
                    var email = new[] { e.Url.Substring(7) };
                    Email.ComposeAsync("", "", email);
                    e.Cancel = true;
                }
                else if (e.Url.ToLower().Contains("tel:"))
                {
                    PhoneDialer.Open(e.Url);
                    e.Cancel = true;
                }
                else
                {
                    e.Cancel = false;
                }
            };
            return web;
        }

        /// <summary>
        /// Wraps HTML in a body styled with the app colours; ToHex returns "#AARRGGBB", so
        /// Substring(3) keeps "RRGGBB" and "#FF336699" becomes 336699. iOS gets a larger font.
        /// </summary>
        private string FormatHtml(string html)
        {
            string css = Common.iOS ? "font-family:Arial;font-size:24pt;" : "font-size:12pt;";
            css += "background-color:#" + AppColors.Back.ToHex().Substring(3) + ";";
            css += "color:#" + AppColors.Text.ToHex().Substring(3) + ";";
            return "<HTML><BODY style=\"" + css + "\">" + html + "</BODY></HTML>";
        }

        /// <summary>
        /// Cycles the page background through the images, the first change after one interval, in
        /// the order 0, 1, 2, 0 for three images; it ends for good once another LayoutPage is
        /// current.
        /// </summary>
        private void ShowSlider(string[] images, int sekunden)
        {
            if (images.Length == 0) return;

            int imagepos = 0;
            Device.StartTimer(TimeSpan.FromSeconds(sekunden), () =>
            {
                if (App.layoutPage != this) return false;

                Page.BackgroundImageSource = images[imagepos];
                imagepos = (imagepos + 1) % images.Length;
                return true;
            });
        }
        /// <summary>
        /// Each tick adds the next image full-size at the bottom of the layout, starts its zoom to
        /// faktor over one interval and removes the previous image, so the newest picture always
        /// lies under the other controls.
        /// </summary>
        private void ShowSliderAbsolute(AbsoluteLayout absolute, string[] images, uint sekunden, double faktor)
        {
            if (images.Length == 0) return;

            int imagepos = 0;
            Image lastimage = null;
            Device.StartTimer(TimeSpan.FromSeconds(sekunden), () =>
            {
                // Unlike the plain slider this one keeps running while paused, and goes on when
                // the page is shown again.
                // It ends once its page is closed or a rebuild has replaced its layout.
                if (Page.Parent == null || absolute.Parent == null) return false;
                if (App.layoutPage != this) return true;

                var image = new Image();
                image.Source = images[imagepos];
                image.Margin = new Thickness(0);
                image.VerticalOptions = LayoutOptions.Start;
                image.Aspect = Aspect.AspectFill;
                image.ScaleTo(faktor, sekunden * 1000);
                AbsoluteLayout.SetLayoutBounds(image, new Rectangle(0, 0, 1, 1));
                AbsoluteLayout.SetLayoutFlags(image, AbsoluteLayoutFlags.PositionProportional | AbsoluteLayoutFlags.SizeProportional);
                absolute.Children.Add(image);
                absolute.LowerChild(image);
                if (lastimage != null) absolute.Children.Remove(lastimage);
                lastimage = image;
                imagepos = (imagepos + 1) % images.Length;
                return true;
            });
        }

        /// <summary>
        /// Builds one gallery page: a counter, the picture and a web view with text. The link's
        /// part before "#" is the image request and the rest is HTML shown above the selection's
        /// html, separated by a rule when present; the counter shows the 1-based position of the
        /// first equal link.
        /// </summary>
        private void BuildControlsGalerie(ContentPage picpage, string[] links, string link)
        {
            picpage.Padding = new Thickness(10, 10, 10, 0);
            var stack = new StackLayout();

            int listpos = 0;
            foreach (var s in links)
            {
                listpos++;
                if (s == link) break;
            }

            var l = link;
            var file = Common.Parse(ref l, "#");
            stack.Children.Add(GetLabel("Bild " + listpos.ToString() + " / " + links.Length.ToString(), false, true));
            var f = file;
            Common.Parse(ref f, "&file=");
            var blogid = Common.Parse(ref f, "&");
            var dep = DependencyService.Get<ITelroRel>();
            if (!dep.HasPermissionFilesystem())
            {
                stack.Children.Add(GetLabel("Zugriff auf Dateisystem nicht erlaubt"));
            }
            else
            {
                // The stored file is named by a part parsed from the request after "&file=";
                // without file-system permission a message takes the picture's place.
                stack.Children.Add(GetImage(Common.GetUri("action=" + file), null, "Bildergalerie", blogid, 200));
            }
            var web = GetWebView();
            web.Source = new HtmlWebViewSource { Html = FormatHtml(Replace(l + (l == "" ? "" : "<HR>") + Auswahl.html)) };
            stack.Children.Add(web);

            picpage.Content = stack;
        }

        /// <summary>
        /// Fills the absolute layout with full-size images, where imagelower is sent behind the
        /// others, an image slider and grid tiles; other types show a label naming the type, and
        /// errors are reported as in BuildControls.
        /// </summary>
        private void BuildControlsAbsolute(List<ControlItem> controls, Dictionary<string, string> fields = null, string postprefix = null)
        {
            try
            {
                foreach (var ctl in controls)
                {
                    if (ctl.type == "image" || ctl.type == "imagelower")
                    {
                        var image = new Image();
                        image.Source = Replace(ctl.value);
                        image.Margin = new Thickness(0);
                        image.VerticalOptions = LayoutOptions.Start;
                        image.Aspect = Aspect.AspectFill;
                        if (ctl.HasConfig("sekunden"))
                        {
                            image.ScaleTo(Convert.ToDouble(ctl.GetConfig("faktor", "1,3")), (uint)ctl.GetConfigInt("sekunden", 0) * 1000);
                        }
                        AbsoluteLayout.SetLayoutBounds(image, new Rectangle(0, 0, 1, 1));
                        AbsoluteLayout.SetLayoutFlags(image, AbsoluteLayoutFlags.PositionProportional | AbsoluteLayoutFlags.SizeProportional);
                        absolute.Children.Add(image);

                        if (ctl.type == "imagelower")
                        {
                            absolute.LowerChild(image);
                        }
                    }
                    else
                    if (ctl.type == "images")
                    {
                        var sekunden = (uint)ctl.GetConfigInt("sekunden", 2);
                        var faktor = Convert.ToDouble(ctl.GetConfig("faktor", "1,3"));
                        if (!string.IsNullOrEmpty(ctl.webservice))
                        {
                            Common.CallWebservice(Replace(ctl.webservice),
                                (result) =>
                                {
                                    List<string> l = result == "" ? new List<string>() : JsonConvert.DeserializeObject<List<string>>(result);
                                    ShowSliderAbsolute(absolute, l.ToArray(), sekunden, faktor);
                                }, null);
                        }
                        else
                        {
                            var strs = ctl.value.Split(',');
                            ShowSliderAbsolute(absolute, strs, sekunden, faktor);
                        }
                    }
                    else
                    if (ctl.type.StartsWith("box"))
                    {
                        // A box type names the grid as columns x rows and its value the cell as
                        // column,row. "box3x4" with "2,1" gives x (2-1)/(3-1) = 0.5, y 1 -
                        // 0.11*(4-1) = 0.67, width 1/3 and height 0.1, all proportional, so the
                        // last row sits at the bottom and each row above is 0.11 higher.
                        if (ctl.type.Length > 3)
                        {
                            // color holds box colour, text colour, font size (20 when absent) and
                            // "B" for bold, comma-separated.
                            var color = ctl.color == null ? null : ctl.color.Split(',');
                            var lay = ctl.type.Substring(3);
                            var cell = ctl.value;
                            int anzcol = Convert.ToInt32(Common.Parse(ref lay, "x"));
                            int anzrow = Convert.ToInt32(lay);
                            int col = Convert.ToInt32(Common.Parse(ref cell, ","));
                            int row = Convert.ToInt32(cell);
                            var h = 0.1;
                            var xx = anzcol == 1 ? 0 : (col - 1.0) / (anzcol - 1);
                            var yy = 1.0 - 0.11 * (anzrow - row);
                            var w = 1.0 / anzcol;
                            var box = new BoxView();
                            box.Margin = new Thickness(10);
                            box.CornerRadius = 20;
                            if (color != null && color.Length > 0) box.Color = Color.FromHex(color[0]);

                            AbsoluteLayout.SetLayoutBounds(box, new Rectangle(xx, yy, w, h));
                            AbsoluteLayout.SetLayoutFlags(box, AbsoluteLayoutFlags.PositionProportional | AbsoluteLayoutFlags.SizeProportional);
                            absolute.Children.Add(box);
                            var label = new Label();
                            label.Text = ctl.caption;
                            if (color != null && color.Length > 1) label.TextColor = Color.FromHex(color[1]);
                            if (color != null && color.Length > 2)
                                label.FontSize = Convert.ToInt32(color[2]);
                            else
                                label.FontSize = 20;
                            if (color != null && color.Length > 3) label.FontAttributes = color[3] == "B" ? FontAttributes.Bold : FontAttributes.None;
                            label.VerticalOptions = LayoutOptions.FillAndExpand;
                            label.VerticalTextAlignment = TextAlignment.Center;
                            label.HorizontalOptions = LayoutOptions.FillAndExpand;
                            label.HorizontalTextAlignment = TextAlignment.Center;
                            var gesture = new TapGestureRecognizer();
                            // Taps go to the label, which covers the same bounds as the box, and
                            // click the control.
                            gesture.Tapped += (sender, args) => ButtonClick(ctl);
                            label.GestureRecognizers.Add(gesture);
                            AbsoluteLayout.SetLayoutBounds(label, new Rectangle(xx, yy, w, h));
                            AbsoluteLayout.SetLayoutFlags(label, AbsoluteLayoutFlags.PositionProportional | AbsoluteLayoutFlags.SizeProportional);
                            absolute.Children.Add(label);
                        }
                    }
                    else
                        absolute.Children.Add(GetLabel("Unbekannter Typ: " + ctl.type));
                }
            }
            catch (Exception e)
            {
                Common.CallWebservice("exeption:" + e.Message + "\r\n" + e.StackTrace, (result) => { }, (result) => { });
                ITelroRel d = DependencyService.Get<ITelroRel>();
                if (d != null) d.Alert("Fehler", e.Message);
            }
        }

        /// <summary>
        /// Stack for one build with the page's spacing and margin settings; the margin defaults to
        /// 10 on all sides.
        /// </summary>
        private StackLayout CreateStackLayout()
        {
            var s = new StackLayout();
            if (pageitem.HasConfig("spacing")) s.Spacing = pageitem.GetConfigInt("spacing", 0);
            s.Margin = GetThickness(pageitem.GetConfig("margin", "10"));
            s.VerticalOptions = LayoutOptions.FillAndExpand;
            return s;
        }
    }
}
