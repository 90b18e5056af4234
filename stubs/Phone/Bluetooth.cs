// Stand-in for the phone's Bluetooth radio (Android.Bluetooth, Android.Bluetooth.LE of Mono.Android).
// The host places peripherals in range and can drop their connections; Plugin.BLE's stand-in
// (Plugin.BLE.cs) works over this radio.
using System;
using System.Collections.Generic;
using Android;

namespace Android.Bluetooth
{
    public class BluetoothAdapter : Java.Lang.Object
    {
        public static BluetoothAdapter DefaultAdapter { get; } = new BluetoothAdapter();
        /// <summary>The peripherals the host has placed in range.</summary>
        public readonly List<BluetoothDevice> Peripherals = new List<BluetoothDevice>();
        internal event Action<bool> StateChanged;

        public bool IsEnabled { get; private set; } = true;
        /// <summary>
        /// This stub returns an advertiser even with the radio off, unlike Android, which gives
        /// null then.
        /// </summary>
        public LE.BluetoothLeAdvertiser BluetoothLeAdvertiser { get; } = new LE.BluetoothLeAdvertiser();

        public bool Enable() => SetEnabled(true);
        public bool Disable() => SetEnabled(false);

        /// <summary>
        /// The state changes at once, and true is returned even when nothing changes, whereas
        /// Android turns the radio on or off asynchronously after Enable or Disable return.
        /// </summary>
        bool SetEnabled(bool pbolEnabled)
        {
            if (IsEnabled != pbolEnabled)
            {
                IsEnabled = pbolEnabled;
                Phone.Write("bluetooth " + (pbolEnabled ? "on" : "off"));
                StateChanged?.Invoke(pbolEnabled);
            }
            return true;
        }
    }

    /// <summary>A peripheral; a GPS notifies its NMEA sentences, one a second, while subscribed.</summary>
    public class BluetoothDevice : Java.Lang.Object
    {
        public BluetoothDevice(string address, string name, params string[] sentences)
        {
            Address = address;
            Name = name;
            Sentences = sentences;
        }
        public string Address { get; }
        public string Name { get; }
        public string[] Sentences { get; }
        internal Action<bool> Dropped;

        /// <summary>Drops the connection: cleanly (a disconnect) or not (a lost connection).</summary>
        public void Drop(bool pbolClean) => Dropped?.Invoke(pbolClean);
        public override string ToString() => Address;
    }
}

namespace Android.Bluetooth.LE
{
    public enum AdvertiseFailure { AlreadyStarted = 3, InternalError = 4 }

    public abstract class AdvertiseCallback : Java.Lang.Object
    {
        public virtual void OnStartSuccess(AdvertiseSettings settingsInEffect) { }
        public virtual void OnStartFailure(AdvertiseFailure errorCode) { }
    }

    public class AdvertiseSettings : Java.Lang.Object
    {
        public bool IsConnectable { get; private set; }

        public class Builder : Java.Lang.Object
        {
            readonly AdvertiseSettings objSettings = new AdvertiseSettings();
            public Builder SetConnectable(bool connectable)
            {
                objSettings.IsConnectable = connectable;
                return this;
            }
            public AdvertiseSettings Build() => objSettings;
        }
    }

    public class AdvertiseData : Java.Lang.Object
    {
        public List<OS.ParcelUuid> ServiceUuids { get; } = new List<OS.ParcelUuid>();

        public class Builder : Java.Lang.Object
        {
            readonly AdvertiseData objData = new AdvertiseData();
            public Builder AddServiceUuid(OS.ParcelUuid serviceUuid)
            {
                objData.ServiceUuids.Add(serviceUuid);
                return this;
            }
            public AdvertiseData Build() => objData;
        }
    }

    public class BluetoothLeAdvertiser : Java.Lang.Object
    {
        readonly HashSet<AdvertiseCallback> setAdvertising = new HashSet<AdvertiseCallback>();

        public void StartAdvertising(AdvertiseSettings settings, AdvertiseData advertiseData, AdvertiseCallback callback)
        {
            if (!BluetoothAdapter.DefaultAdapter.IsEnabled || !setAdvertising.Add(callback))
            {
                callback.OnStartFailure(BluetoothAdapter.DefaultAdapter.IsEnabled ? AdvertiseFailure.AlreadyStarted : AdvertiseFailure.InternalError);
                return;
            }
            Phone.Write($"advertising started: {string.Join(",", advertiseData.ServiceUuids)} connectable {settings.IsConnectable}");
            callback.OnStartSuccess(settings);
        }

        public void StopAdvertising(AdvertiseCallback callback)
        {
            if (setAdvertising.Remove(callback))
            {
                Phone.Write("advertising stopped");
            }
        }
    }
}
