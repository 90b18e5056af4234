// Stand-in for the parts of Mono.Android that the app calls, over a simulated phone that the host
// (the example or the tests) sets up through Android.Phone. Each action the app takes on the phone
// is printed as one line of a device log and kept for tests to read.
using System;
using System.Collections.Generic;
using System.IO;
using System.Xml.Linq;

namespace Android
{
    /// <summary>The simulated phone: state set by the host, and the device log.</summary>
    public static class Phone
    {
        static readonly List<string> lstLog = new List<string>();
        /// <summary>The battery's int extras (level, scale, status, plugged, temperature).</summary>
        public static readonly Dictionary<string, int> Battery = new Dictionary<string, int>();
        public static bool NetworkConnected = true;

        public static string[] Log
        {
            get { lock (lstLog) { return lstLog.ToArray(); } }
        }

        public static void Write(string pstrLine)
        {
            lock (lstLog) { lstLog.Add(pstrLine); }
            Console.WriteLine("phone: " + pstrLine);
        }
    }
}

namespace Android.App
{
    public class Application : Content.Context
    {
        public static Content.Context Context { get; } = new Content.Context();
    }

    public class Activity : Content.Context
    {
        protected internal virtual void OnCreate(OS.Bundle savedInstanceState) => Phone.Write("activity created: " + GetType().FullName);
    }

    /// <summary>Starts an activity the way Android does.</summary>
    public class Instrumentation
    {
        public void CallActivityOnCreate(Activity activity, OS.Bundle icicle) => activity.OnCreate(icicle);
    }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class ActivityAttribute : Attribute
    {
        public string Name { get; set; }
        public bool MainLauncher { get; set; }
    }
}

namespace Android.Content
{
    public class Context : Java.Lang.Object
    {
        public const string AudioService = "audio";
        public const string ConnectivityService = "connectivity";
        public const string WifiService = "wifi";
        internal static readonly XElement objManifest = XElement.Load(Path.Combine(AppContext.BaseDirectory, "AndroidManifest.xml"));
        static readonly Dictionary<string, Java.Lang.Object> dictServices = new Dictionary<string, Java.Lang.Object>
        {
            [AudioService] = new Media.AudioManager(),
            [ConnectivityService] = new Net.ConnectivityManager(),
            [WifiService] = new Net.Wifi.WifiManager(),
        };

        public string PackageName => (string)objManifest.Attribute("package");
        public PM.PackageManager PackageManager { get; } = new PM.PackageManager();
        /// <summary>
        /// An unknown service name throws KeyNotFoundException in this stub, unlike Android, where
        /// GetSystemService returns null.
        /// </summary>
        public Java.Lang.Object GetSystemService(string name) => dictServices[name];

        /// <summary>With a null receiver, returns the sticky broadcast of the filter's action.</summary>
        public Intent RegisterReceiver(BroadcastReceiver receiver, IntentFilter filter)
        {
            // The receiver is ignored and never gets a broadcast here, unlike Android, which
            // registers a non-null receiver. Any action other than the battery one gives null.
            return filter.Action == Intent.ActionBatteryChanged ? new Intent(new Dictionary<string, int>(Phone.Battery)) : null;
        }
    }

    public abstract class BroadcastReceiver : Java.Lang.Object
    {
    }

    public class IntentFilter : Java.Lang.Object
    {
        public IntentFilter(string action) { Action = action; }
        public string Action { get; }
    }

    public class Intent : Java.Lang.Object
    {
        public const string ActionBatteryChanged = "android.intent.action.BATTERY_CHANGED";
        readonly Dictionary<string, int> dictExtras;
        internal Intent(Dictionary<string, int> pdictExtras) { dictExtras = pdictExtras; }
        public int GetIntExtra(string name, int defaultValue) => dictExtras.TryGetValue(name, out int intValue) ? intValue : defaultValue;
    }
}

namespace Android.Content.PM
{
    public class PackageManager : Java.Lang.Object
    {
        static readonly XNamespace nsAndroid = "http://schemas.android.com/apk/res/android";

        /// <summary>Only the app itself is installed; any other package throws.</summary>
        public PackageInfo GetPackageInfo(string packageName, int flags)
        {
            XElement objManifest = Context.objManifest;
            if (packageName != (string)objManifest.Attribute("package"))
            {
                throw new NameNotFoundException(packageName);
            }
            return new PackageInfo { VersionName = (string)objManifest.Attribute(nsAndroid + "versionName"), VersionCode = (int)objManifest.Attribute(nsAndroid + "versionCode") };
        }

        public class NameNotFoundException : Java.Lang.Exception
        {
            public NameNotFoundException(string name) : base(name) { }
        }
    }

    public class PackageInfo : Java.Lang.Object
    {
        public string VersionName { get; internal set; }
        public int VersionCode { get; internal set; }
    }
}

namespace Android.OS
{
    public static class BatteryManager
    {
        public const string ExtraLevel = "level";
        public const string ExtraScale = "scale";
        public const string ExtraStatus = "status";
        public const string ExtraPlugged = "plugged";
        public const string ExtraTemperature = "temperature";
    }

    public enum BatteryStatus { Unknown = 1, Charging = 2, Discharging = 3, NotCharging = 4, Full = 5 }

    public enum BatteryPlugged { Ac = 1, Usb = 2, Wireless = 4 }

    public enum BuildVersionCodes { OMr1 = 27, P = 28 }

    public static class Build
    {
        public static string Model = "Pixel 3";

        public static class VERSION
        {
            public static BuildVersionCodes SdkInt = BuildVersionCodes.P;
        }
    }

    public static class Environment
    {
        /// <summary>
        /// This property is settable in this stub; Android's is read-only and reports the device's
        /// own storage.
        /// </summary>
        public static Java.IO.File ExternalStorageDirectory { get; set; }
    }

    public class Bundle : Java.Lang.Object
    {
    }

    public class ParcelUuid : Java.Lang.Object
    {
        public ParcelUuid(Java.Util.UUID uuid) { Uuid = uuid; }
        public Java.Util.UUID Uuid { get; }
        public override string ToString() => Uuid.ToString();
    }
}

namespace Android.Runtime
{
    public static class ResourceIdManager
    {
        /// <summary>Android fixes up library resource ids here; this app's ids need no change.</summary>
        public static void UpdateIdValues() { }
    }
}

namespace Android.Media
{
    public enum Stream { Music = 3 }

    public enum Tone { CdmaCallSignalIsdnNormal }

    public class AudioManager : Java.Lang.Object
    {
        public void SetStreamVolume(Stream streamType, int index, int flags) => Phone.Write($"volume {streamType} {index}");
        /// <summary>
        /// This stub gives 15 for every stream, where Android reports the device's own maximum for
        /// each stream.
        /// </summary>
        public int GetStreamMaxVolume(Stream streamType) => 15;
    }

    public class ToneGenerator : Java.Lang.Object
    {
        readonly int intVolume;
        public ToneGenerator(Stream streamType, int volume) { intVolume = volume; }
        public bool StartTone(Tone toneType, int durationMs)
        {
            Phone.Write($"tone {toneType} {durationMs} ms at {intVolume}");
            return true;
        }
        public void Release() { }
    }
}

namespace Android.Speech.Tts
{
    public enum QueueMode { Flush, Add }

    public class TextToSpeech : Java.Lang.Object
    {
        /// <summary>
        /// The listener is ignored and its OnInit is never called, unlike Android, which calls it
        /// once the speech engine is ready.
        /// </summary>
        public TextToSpeech(Content.Context context, Java.Lang.Object listener, string engine) { }
        public int Speak(string text, QueueMode queueMode, OS.Bundle @params, string utteranceId)
        {
            Phone.Write("speak: " + text);
            return 0;
        }
    }
}

namespace Android.Widget
{
    public enum ToastLength { Short, Long }

    public class Toast : Java.Lang.Object
    {
        string strText;
        /// <summary>
        /// The duration is ignored, and Show only writes the text to the log.
        /// </summary>
        public static Toast MakeText(Content.Context context, string text, ToastLength duration) => new Toast { strText = text };
        public void Show() => Phone.Write("toast: " + strText);
    }
}

namespace Android.Net
{
    public class ConnectivityManager : Java.Lang.Object
    {
        public NetworkInfo ActiveNetworkInfo => Phone.NetworkConnected ? new NetworkInfo() : null;
    }

    public class NetworkInfo : Java.Lang.Object
    {
        public bool IsConnected => Phone.NetworkConnected;
    }
}

namespace Android.Net.Wifi
{
    public class WifiManager : Java.Lang.Object
    {
        public bool SetWifiEnabled(bool enabled)
        {
            Phone.Write("wifi " + (enabled ? "on" : "off"));
            return true;
        }
    }
}
