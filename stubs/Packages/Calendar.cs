// Stand-in for the package Xamarin.Plugin.Calendar (not served): the app never creates a calendar,
// so these types only need to exist.
using System;
using System.Collections;
using System.Collections.Generic;
using Xamarin.Forms;

namespace Xamarin.Plugin.Calendar.Enums
{
    public enum WeekLayout { Week, Month }
}

namespace Xamarin.Plugin.Calendar.Models
{
    // The days that have events, each with its events.
    public class EventCollection : Dictionary<DateTime, ICollection>
    {
    }
}

namespace Xamarin.Plugin.Calendar.Controls
{
    public class Calendar : View
    {
        public Models.EventCollection Events { get; set; }
    }
}
