using System;
using System.Globalization;
using Xamarin.Forms.Maps;

namespace TelroRel
{
    public class CustomMap : Map
    {
        // "lat,lon" with a decimal point.
        public static Position GetLocation(string latlon)
        {
            var p = latlon.Split(',');
            return new Position(double.Parse(p[0].Trim(), CultureInfo.InvariantCulture), double.Parse(p[1].Trim(), CultureInfo.InvariantCulture));
        }

        // Shows the region of zoom kilometres around the position.
        public void Init(Position position, int zoom)
        {
            MoveToRegion(MapSpan.FromCenterAndRadius(position, Distance.FromKilometers(zoom)));
        }

        public void AddPin(Pin pin)
        {
            if (pin != null) Pins.Add(pin);
        }
    }

    // A pin in the colour farbe; a platform's own info window raises CustomInfoWindowClicked.
    public class CustomPin : Pin
    {
        public string farbe;
        public event Action<object> CustomInfoWindowClicked;
    }
}
