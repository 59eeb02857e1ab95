// Stand-in for the package Xamarin.Forms.Maps (not served): a map view holding pins and its shown
// region; the platform stand-in shows them and raises a pin's InfoWindowClicked.
using System;
using System.Collections.Generic;
using Xamarin.Forms;

namespace Xamarin.Forms.Maps
{
    public struct Position
    {
        public double Latitude { get; }
        public double Longitude { get; }

        public Position(double latitude, double longitude)
        {
            Latitude = latitude;
            Longitude = longitude;
        }
    }

    public struct Distance
    {
        public double Kilometers { get; }

        Distance(double kilometers)
        {
            Kilometers = kilometers;
        }

        public static Distance FromKilometers(double kilometers)
        {
            return new Distance(kilometers);
        }
    }

    public class MapSpan
    {
        public Position Center { get; }
        public Distance Radius { get; }

        MapSpan(Position center, Distance radius)
        {
            Center = center;
            Radius = radius;
        }

        public static MapSpan FromCenterAndRadius(Position center, Distance radius)
        {
            return new MapSpan(center, radius);
        }
    }

    public class Map : View
    {
        public IList<Pin> Pins { get; } = new List<Pin>();
        public MapSpan VisibleRegion { get; private set; }

        public void MoveToRegion(MapSpan region)
        {
            VisibleRegion = region;
        }
    }

    public class Pin : Element
    {
        public Position Position { get; set; }
        public string Label { get; set; }
        public string Address { get; set; }
        public event EventHandler InfoWindowClicked;

        // The platform calls it when the user taps the pin's info window.
        public void SendInfoWindowClicked()
        {
            InfoWindowClicked?.Invoke(this, EventArgs.Empty);
        }
    }
}
