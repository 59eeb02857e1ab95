/*
 * Provides small custom views: a star rating that writes into an entry, an editor that can grow
 * with its text, a round number badge, and an image that carries a tint colour. Each keeps its
 * state in ordinary or bindable properties.
 */
using Xamarin.Forms;

namespace TelroRel
{
    // count stars; a tap on star n lights stars 1 to n and writes n into the entry.
    public class RatingBar : StackLayout
    {
        public RatingBar(int count, Entry entry, int value)
        {
            Orientation = StackOrientation.Horizontal;
            for (int i = 1; i <= count; i++)
            {
                // Each star gets its own copy, because every closure would otherwise see the loop
                // variable's final value.
                var n = i;
                var star = new Label { FontSize = 30, TextColor = Color.Orange };
                var tap = new TapGestureRecognizer();
                tap.Tapped += (sender, e) =>
                {
                    // The entry receives the number as text, for example "4" for the fourth star.
                    entry.Text = n.ToString();
                    Light(n);
                };
                star.GestureRecognizers.Add(tap);
                Children.Add(star);
            }
            // Runs only after all stars are added, because Light walks Children.
            Light(value);
        }

        void Light(int n)
        {
            // Example: 5 stars with n = 3 give ★★★☆☆; n = 0 leaves all empty, and any n above the
            // count fills all.
            for (int i = 0; i < Children.Count; i++) (Children[i] as Label).Text = i < n ? "★" : "☆";
        }
    }

    // An editor that grows with its text while IsExpandable is set.
    public class ExtendedEditorControl : Editor
    {
        public bool IsExpandable
        {
            get { return AutoSize == EditorAutoSizeOption.TextChanges; }
            // Setting false turns growing off completely.
            set { AutoSize = value ? EditorAutoSizeOption.TextChanges : EditorAutoSizeOption.Disabled; }
        }
    }

    // A round badge with a number; hidden while its text is empty.
    public class Badge : Frame
    {
        public static readonly BindableProperty TextProperty = BindableProperty.Create(nameof(Text), typeof(string), typeof(Badge), "",
            propertyChanged: (bindable, oldValue, newValue) =>
            {
                var badge = bindable as Badge;
                badge.label.Text = newValue as string;
                // Null hides the badge, just as empty text does.
                badge.IsVisible = !string.IsNullOrEmpty(newValue as string);
            });

        readonly Label label;

        public string Text
        {
            get { return (string)GetValue(TextProperty); }
            set { SetValue(TextProperty, value); }
        }

        /// <summary>
        /// Example: size 20 gives a 20 by 20 frame with corner radius 10, which is a circle.
        /// </summary>
        public Badge(double size, double fontsize, Color color)
        {
            label = new Label { FontSize = fontsize, TextColor = AppColors.BadgeTextColor, HorizontalTextAlignment = TextAlignment.Center, VerticalTextAlignment = TextAlignment.Center };
            Content = label;
            Padding = 0;
            HasShadow = false;
            BackgroundColor = color;
            WidthRequest = size;
            HeightRequest = size;
            CornerRadius = (float)(size / 2);
            HorizontalOptions = LayoutOptions.Center;
            VerticalOptions = LayoutOptions.Center;
            // Starts hidden, because propertyChanged doesn't run for the default text.
            IsVisible = false;
        }
    }

    // An image whose single-coloured icon the platform tints with TintColor.
    public class TintedImage : Image
    {
        public static readonly BindableProperty TintColorProperty = BindableProperty.Create(nameof(TintColor), typeof(Color), typeof(TintedImage), Color.Default);

        public Color TintColor
        {
            get { return (Color)GetValue(TintColorProperty); }
            set { SetValue(TintColorProperty, value); }
        }
    }
}
