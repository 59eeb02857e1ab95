using System;
using System.Globalization;
using System.Threading;
using Xamarin.Essentials;
using Xamarin.Forms;

namespace TelroRel
{
    public class App : Application
    {
        // The LayoutPage on screen.
        public static LayoutPage layoutPage;
        // The login token, kept in token.txt; "" while logged out.
        public static string token = "";
        // A layout switch cancels it and makes a new one; calls of the old layout are dropped.
        public static CancellationTokenSource cts = new CancellationTokenSource();

        public App()
        {
            token = Common.Read("token.txt");
            MainPage = new MainPage();
        }

        protected override async void OnStart()
        {
            try
            {
                var location = await Geolocation.GetLastKnownLocationAsync();
                if (location != null) Common.geopos = location.Latitude.ToString(CultureInfo.InvariantCulture) + "," + location.Longitude.ToString(CultureInfo.InvariantCulture);
            }
            catch (Exception)
            {
                // A platform without a position leaves geopos null.
            }
        }

        protected override void OnResume()
        {
            layoutPage?.RefreshListView();
        }
    }
}
