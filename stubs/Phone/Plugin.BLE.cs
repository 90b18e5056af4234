// Stand-in for Plugin.BLE (not served): the members the app calls, working over the simulated
// phone's Bluetooth radio (Bluetooth.cs). A device's Id is the Guid made from its address, as the
// Android implementation makes it.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Android;
using Android.Bluetooth;
using Plugin.BLE.Abstractions;
using Plugin.BLE.Abstractions.Contracts;
using Plugin.BLE.Abstractions.EventArgs;
using Plugin.BLE.Abstractions.Exceptions;

namespace Plugin.BLE
{
    public static class CrossBluetoothLE
    {
        public static IBluetoothLE Current { get; } = new BluetoothLE();
    }

    class BluetoothLE : IBluetoothLE
    {
        readonly Adapter objAdapter = new Adapter();

        public BluetoothLE()
        {
            BluetoothAdapter.DefaultAdapter.StateChanged += bolEnabled =>
            {
                if (!bolEnabled)
                {
                    objAdapter.DropAll();
                }
                StateChanged?.Invoke(this, new BluetoothStateChangedArgs(bolEnabled ? BluetoothState.Off : BluetoothState.On, State));
            };
        }

        public BluetoothState State => BluetoothAdapter.DefaultAdapter.IsEnabled ? BluetoothState.On : BluetoothState.Off;
        public IAdapter Adapter => objAdapter;
        public event EventHandler<BluetoothStateChangedArgs> StateChanged;
    }

    class Adapter : IAdapter
    {
        const int intScanTimeout = 10000;
        readonly Dictionary<BluetoothDevice, Device> dictDevices = new Dictionary<BluetoothDevice, Device>();
        CancellationTokenSource objScanCancellationTokenSource;

        public bool IsScanning => objScanCancellationTokenSource != null;
        public event EventHandler<DeviceEventArgs> DeviceDiscovered;
        public event EventHandler<DeviceEventArgs> DeviceDisconnected;
        public event EventHandler<DeviceErrorEventArgs> DeviceConnectionLost;

        /// <summary>
        /// The service Guids, device filter and duplicates flag are ignored in this stub, so each
        /// peripheral in range is reported once, at the start. Plugin.BLE, unlike this stub,
        /// applies the filter and service Guids to what it reports.
        /// </summary>
        public async Task StartScanningForDevicesAsync(Guid[] serviceUuids = null, Func<IDevice, bool> deviceFilter = null, bool allowDuplicatesKey = false, CancellationToken cancellationToken = default)
        {
            objScanCancellationTokenSource = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
            Phone.Write("ble scan started");
            foreach (BluetoothDevice objPeripheral in InRange())
            {
                if (!objScanCancellationTokenSource.IsCancellationRequested)
                {
                    DeviceDiscovered?.Invoke(this, new DeviceEventArgs { Device = DeviceOf(objPeripheral) });
                }
            }
            try
            {
                await Task.Delay(intScanTimeout, objScanCancellationTokenSource.Token);
            }
            catch (OperationCanceledException)
            {
            }
            objScanCancellationTokenSource = null;
            Phone.Write("ble scan stopped");
        }

        public Task StopScanningForDevicesAsync()
        {
            objScanCancellationTokenSource?.Cancel();
            return Task.CompletedTask;
        }

        /// <summary>
        /// This stub connects at once and ignores the parameters and token, so a connect cannot be
        /// cancelled here, unlike Plugin.BLE, which honours the token.
        /// </summary>
        public Task<IDevice> ConnectToKnownDeviceAsync(Guid deviceGuid, ConnectParameters connectParameters = default, CancellationToken cancellationToken = default)
        {
            BluetoothDevice objPeripheral = InRange().FirstOrDefault(p => Device.IdOf(p) == deviceGuid);
            if (objPeripheral == null)
            {
                throw new DeviceConnectionException(deviceGuid, "", "The device is not in range");
            }
            Device objDevice = DeviceOf(objPeripheral);
            objDevice.State = DeviceState.Connected;
            Phone.Write("ble connected: " + objPeripheral.Address);
            return Task.FromResult<IDevice>(objDevice);
        }

        IEnumerable<BluetoothDevice> InRange() => BluetoothAdapter.DefaultAdapter.IsEnabled ? BluetoothAdapter.DefaultAdapter.Peripherals.ToArray() : new BluetoothDevice[0];

        Device DeviceOf(BluetoothDevice pobjPeripheral)
        {
            lock (dictDevices)
            {
                if (!dictDevices.TryGetValue(pobjPeripheral, out Device objDevice))
                {
                    objDevice = dictDevices[pobjPeripheral] = new Device(pobjPeripheral);
                    pobjPeripheral.Dropped = bolClean => Drop(objDevice, bolClean);
                }
                return objDevice;
            }
        }

        void Drop(Device pobjDevice, bool pbolClean)
        {
            if (pobjDevice.State != DeviceState.Connected)
            {
                return;
            }
            pobjDevice.State = DeviceState.Disconnected;
            Phone.Write((pbolClean ? "ble disconnected: " : "ble connection lost: ") + pobjDevice.NativeDevice);
            if (pbolClean)
            {
                DeviceDisconnected?.Invoke(this, new DeviceEventArgs { Device = pobjDevice });
            }
            else
            {
                DeviceConnectionLost?.Invoke(this, new DeviceErrorEventArgs { Device = pobjDevice, ErrorMessage = "Connection lost" });
            }
        }

        internal void DropAll()
        {
            Device[] arrDevices;
            lock (dictDevices) { arrDevices = dictDevices.Values.ToArray(); }
            foreach (Device objDevice in arrDevices)
            {
                Drop(objDevice, false);
            }
        }
    }

    class Device : IDevice
    {
        readonly BluetoothDevice objPeripheral;
        readonly Characteristic objCharacteristic;

        public Device(BluetoothDevice pobjPeripheral)
        {
            objPeripheral = pobjPeripheral;
            objCharacteristic = new Characteristic(this, pobjPeripheral.Sentences);
        }

        public static Guid IdOf(BluetoothDevice pobjPeripheral) => new Guid("00000000-0000-0000-0000-" + pobjPeripheral.Address.Replace(":", ""));
        public Guid Id => IdOf(objPeripheral);
        public string Name => objPeripheral.Name;
        public object NativeDevice => objPeripheral;
        public DeviceState State { get; set; }

        public Task<IReadOnlyList<IService>> GetServicesAsync(CancellationToken cancellationToken = default)
        {
            // In this stub every device offers one service with one characteristic carrying its
            // sentences, unlike Plugin.BLE, which returns the services the device itself reports.
            return Task.FromResult<IReadOnlyList<IService>>(new IService[] { new Service(objCharacteristic) });
        }
    }

    class Service : IService
    {
        readonly ICharacteristic objCharacteristic;
        public Service(ICharacteristic pobjCharacteristic) { objCharacteristic = pobjCharacteristic; }
        public Task<IReadOnlyList<ICharacteristic>> GetCharacteristicsAsync() => Task.FromResult<IReadOnlyList<ICharacteristic>>(new[] { objCharacteristic });
    }

    class Characteristic : ICharacteristic
    {
        readonly Device objDevice;
        readonly string[] arrSentences;
        CancellationTokenSource objUpdatesCancellationTokenSource;

        public Characteristic(Device pobjDevice, string[] parrSentences)
        {
            objDevice = pobjDevice;
            arrSentences = parrSentences;
        }

        public bool CanUpdate => arrSentences.Length > 0;
        public string StringValue { get; private set; } = "";
        public event EventHandler<CharacteristicUpdatedEventArgs> ValueUpdated;

        /// <summary>
        /// The token is ignored. The first sentence is raised on the caller's thread before this
        /// returns, because Notify runs up to its first await. Plugin.BLE raises ValueUpdated only
        /// when the device sends a notification.
        /// </summary>
        public Task StartUpdatesAsync(CancellationToken cancellationToken = default)
        {
            objUpdatesCancellationTokenSource?.Cancel();
            objUpdatesCancellationTokenSource = new CancellationTokenSource();
            _ = Notify(objUpdatesCancellationTokenSource.Token);
            return Task.CompletedTask;
        }

        public Task StopUpdatesAsync(CancellationToken cancellationToken = default)
        {
            objUpdatesCancellationTokenSource?.Cancel();
            return Task.CompletedTask;
        }

        async Task Notify(CancellationToken pobjCancellationToken)
        {
            for (int i = 0; !pobjCancellationToken.IsCancellationRequested && objDevice.State == DeviceState.Connected; i++)
            {
                StringValue = arrSentences[i % arrSentences.Length];
                ValueUpdated?.Invoke(this, new CharacteristicUpdatedEventArgs(this));
                await Task.Delay(1000);
            }
        }
    }
}

namespace Plugin.BLE.Abstractions
{
    public enum BluetoothState { On, Off }

    public enum DeviceState { Disconnected, Connecting, Connected }

    public struct ConnectParameters
    {
        /// <summary>
        /// Both arguments are dropped in this stub; Plugin.BLE keeps them as AutoConnect and
        /// ForceBleTransport.
        /// </summary>
        public ConnectParameters(bool autoConnect = false, bool forceBleTransport = false) { }
    }
}

namespace Plugin.BLE.Abstractions.Contracts
{
    public interface IBluetoothLE
    {
        BluetoothState State { get; }
        IAdapter Adapter { get; }
        event EventHandler<BluetoothStateChangedArgs> StateChanged;
    }

    public interface IAdapter
    {
        bool IsScanning { get; }
        event EventHandler<DeviceEventArgs> DeviceDiscovered;
        event EventHandler<DeviceEventArgs> DeviceDisconnected;
        event EventHandler<DeviceErrorEventArgs> DeviceConnectionLost;
        Task StartScanningForDevicesAsync(Guid[] serviceUuids = null, Func<IDevice, bool> deviceFilter = null, bool allowDuplicatesKey = false, CancellationToken cancellationToken = default);
        Task StopScanningForDevicesAsync();
        Task<IDevice> ConnectToKnownDeviceAsync(Guid deviceGuid, ConnectParameters connectParameters = default, CancellationToken cancellationToken = default);
    }

    public interface IDevice
    {
        Guid Id { get; }
        string Name { get; }
        object NativeDevice { get; }
        DeviceState State { get; }
        Task<IReadOnlyList<IService>> GetServicesAsync(CancellationToken cancellationToken = default);
    }

    public interface IService
    {
        Task<IReadOnlyList<ICharacteristic>> GetCharacteristicsAsync();
    }

    public interface ICharacteristic
    {
        bool CanUpdate { get; }
        string StringValue { get; }
        event EventHandler<CharacteristicUpdatedEventArgs> ValueUpdated;
        Task StartUpdatesAsync(CancellationToken cancellationToken = default);
        Task StopUpdatesAsync(CancellationToken cancellationToken = default);
    }
}

namespace Plugin.BLE.Abstractions.EventArgs
{
    public class BluetoothStateChangedArgs : System.EventArgs
    {
        /// <summary>
        /// The old state is dropped here, unlike Plugin.BLE, which also exposes it as OldState.
        /// </summary>
        public BluetoothStateChangedArgs(BluetoothState oldState, BluetoothState newState) { NewState = newState; }
        public BluetoothState NewState { get; }
    }

    public class DeviceEventArgs : System.EventArgs
    {
        public IDevice Device { get; set; }
    }

    public class DeviceErrorEventArgs : DeviceEventArgs
    {
        public string ErrorMessage { get; set; }
    }

    public class CharacteristicUpdatedEventArgs : System.EventArgs
    {
        public CharacteristicUpdatedEventArgs(ICharacteristic characteristic) { Characteristic = characteristic; }
        public ICharacteristic Characteristic { get; }
    }
}

namespace Plugin.BLE.Abstractions.Exceptions
{
    public class DeviceConnectionException : Exception
    {
        /// <summary>
        /// The device Guid and name are dropped here; Plugin.BLE keeps them as DeviceId and
        /// DeviceName.
        /// </summary>
        public DeviceConnectionException(Guid deviceId, string deviceName, string message) : base(message) { }
    }
}
