// Stand-in for the badge plugins Xam.Plugin.Badge and Plugin.Badge (TabBadge), not served: the app
// icon's badge keeps its count, and a page's tab badge is three attached properties.
using Xamarin.Forms;

namespace Plugin.Badge
{
    public static class CrossBadge
    {
        public static AppIconBadge Current { get; } = new AppIconBadge();
    }

    public class AppIconBadge
    {
        public int Count { get; private set; }

        /// <summary>
        /// Only the count is kept here. The plugin also shows it on the app icon's badge, which
        /// nothing does in this stub.
        /// </summary>
        public void SetBadge(int count)
        {
            Count = count;
        }

        public void ClearBadge()
        {
            Count = 0;
        }
    }
}

namespace Plugin.Badge.Abstractions
{
    public static class TabBadge
    {
        public static readonly BindableProperty BadgeTextProperty = BindableProperty.CreateAttached("BadgeText", typeof(string), typeof(TabBadge), "");
        public static readonly BindableProperty BadgeColorProperty = BindableProperty.CreateAttached("BadgeColor", typeof(Color), typeof(TabBadge), Color.Default);
        public static readonly BindableProperty BadgeTextColorProperty = BindableProperty.CreateAttached("BadgeTextColor", typeof(Color), typeof(TabBadge), Color.Default);

        public static string GetBadgeText(BindableObject view) { return (string)view.GetValue(BadgeTextProperty); }
        public static void SetBadgeText(BindableObject view, string value) { view.SetValue(BadgeTextProperty, value); }
        public static void SetBadgeColor(BindableObject view, Color value) { view.SetValue(BadgeColorProperty, value); }
        public static void SetBadgeTextColor(BindableObject view, Color value) { view.SetValue(BadgeTextColorProperty, value); }
    }
}
