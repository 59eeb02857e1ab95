/*
 * Supplies the row templates for the chat list and the card template for carousels. Each template
 * is built once in its selector's constructor and returned again for every item of its kind.
 * Bubbles, images and cards each carry a tap recognizer whose command receives the item's id, so
 * whoever owns the command decides what a tap does.
 */
using Xamarin.Forms;

namespace TelroRel
{
    // A template per ChatItem.Typ; a tap on a message or image runs the command with its id.
    public class ChatTemplateSelector : DataTemplateSelector
    {
        readonly DataTemplate datum, links, rechts, bild, knopf;

        public ChatTemplateSelector(Command<object> command)
        {
            // Used for every Typ other than l, r, i and b: a centred formatted label with space
            // above it and no tap.
            datum = new DataTemplate(() =>
            {
                var label = new Label { HorizontalOptions = LayoutOptions.Center, Margin = new Thickness(0, 10, 0, 0) };
                label.SetBinding(Label.FormattedTextProperty, "Text");
                return new ViewCell { View = label };
            });
            // The two bubble templates differ only in the side they keep to, Start or End.
            links = Nachricht(command, LayoutOptions.Start);
            rechts = Nachricht(command, LayoutOptions.End);
            bild = new DataTemplate(() =>
            {
                var view = new ContentView { Padding = new Thickness(10, 0), HeightRequest = 200 };
                // The item's Image becomes the view's content, so it must be a View.
                view.SetBinding(ContentView.ContentProperty, "Image");
                view.GestureRecognizers.Add(Tap(command));
                return new ViewCell { View = view };
            });
            knopf = new DataTemplate(() =>
            {
                var button = new Button { BackgroundColor = AppColors.ButtonBack, TextColor = AppColors.ButtonText, Margin = new Thickness(40, 0) };
                button.SetBinding(Button.TextProperty, "ButtonText");
                // The button runs the item's own Command, not the selector's command.
                button.SetBinding(Button.CommandProperty, "Command");
                Common.SetFont(button);
                return new ViewCell { View = button };
            });
        }

        internal static TapGestureRecognizer Tap(Command<object> command)
        {
            var tap = new TapGestureRecognizer { Command = command };
            // The parameter is bound rather than set, so it follows the id of whichever item the
            // cell is showing.
            tap.SetBinding(TapGestureRecognizer.CommandParameterProperty, "id");
            return tap;
        }

        static DataTemplate Nachricht(Command<object> command, LayoutOptions seite)
        {
            return new DataTemplate(() =>
            {
                var label = new Label();
                label.SetBinding(Label.FormattedTextProperty, "Text");
                var frame = new Frame { Content = label, CornerRadius = 10, HasShadow = false, Padding = 8, HorizontalOptions = seite, Margin = new Thickness(10, 3) };
                // The bubble's background comes from the item's Color.
                frame.SetBinding(VisualElement.BackgroundColorProperty, "Color");
                frame.GestureRecognizers.Add(Tap(command));
                return new ViewCell { View = frame };
            });
        }

        protected override DataTemplate OnSelectTemplate(object item, BindableObject container)
        {
            // Maps Typ l, r, i and b to their templates; any other value, null included, gives the
            // centred label.
            switch ((item as ChatItem).Typ)
            {
                case "l": return links;
                case "r": return rechts;
                case "i": return bild;
                case "b": return knopf;
                default: return datum;
            }
        }
    }

    // A card of height per ListItem: icon, caption and details; a tap runs the command with its id.
    public class CarouselTemplateSelector : DataTemplateSelector
    {
        readonly DataTemplate karte;

        public CarouselTemplateSelector(Command<object> command, int height)
        {
            karte = new DataTemplate(() =>
            {
                // Example: height 300 gives a 150-high image. Integer division drops the half, so
                // 301 also gives 150.
                var image = new Image { Aspect = Aspect.AspectFill, HeightRequest = height / 2 };
                image.SetBinding(Image.SourceProperty, "icon");
                var caption = new Label { FontAttributes = FontAttributes.Bold };
                caption.SetBinding(Label.TextProperty, "caption");
                caption.SetBinding(Label.TextColorProperty, "captioncolor");
                var details = new Label { FontSize = 12 };
                details.SetBinding(Label.TextProperty, "details");
                details.SetBinding(Label.TextColorProperty, "detailscolor");
                Common.SetFont(caption);
                Common.SetFont(details);
                // Unlike the chat templates, this returns the frame itself rather than a ViewCell.
                var frame = new Frame { Content = new StackLayout { Children = { image, caption, details } }, HeightRequest = height, CornerRadius = 20, Margin = 8, HasShadow = true };
                frame.SetBinding(VisualElement.BackgroundColorProperty, "backgroundcolor");
                frame.GestureRecognizers.Add(ChatTemplateSelector.Tap(command));
                return frame;
            });
        }

        protected override DataTemplate OnSelectTemplate(object item, BindableObject container)
        {
            // Every item gets the same card.
            return karte;
        }
    }
}
