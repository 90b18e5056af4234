/*
 * StartupPage shows a single red box as the GPS light. Through the static
 * objGUIUpdateClassStartupPage, it publishes a GUIUpdateClass that maps the name "GPS" to that
 * box; each new page replaces that static.
 */
using System.Collections.Generic;
using Xamarin.Forms;

namespace EvmeBex
{
    public class StartupPage : ContentPage
    {
        public static GUIUpdateClass objGUIUpdateClassStartupPage;
        public readonly BoxView boxViewGPS = new BoxView { Color = Color.Red };

        public StartupPage()
        {
            Content = boxViewGPS;
            objGUIUpdateClassStartupPage = new GUIUpdateClass(new Dictionary<string, BoxView> { ["GPS"] = boxViewGPS });
        }
    }

    /// <summary>Sets the colour of the page's status lights, by name, on the main thread.</summary>
    public class GUIUpdateClass
    {
        readonly Dictionary<string, BoxView> dictIndicators;

        public GUIUpdateClass(Dictionary<string, BoxView> pdictIndicators)
        {
            dictIndicators = pdictIndicators;
        }

        public void DoColorUpdate(string pstrIndicator, Color pobjColor)
        {
            // A name missing from the map, such as anything but "GPS" for the startup page, throws
            // KeyNotFoundException when the action runs.
            Device.BeginInvokeOnMainThread(() => dictIndicators[pstrIndicator].Color = pobjColor);
        }
    }
}
