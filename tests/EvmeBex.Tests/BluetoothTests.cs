/*
 * Bluetooth tests for the app's GPS handling, run against the shared AppFixture. Each test starts
 * from a connected GPS via ConnectGPS. It then switches Bluetooth, drops devices or changes the
 * GUID, and checks App's flags, the GPS light colour, the phone log and the status messages the
 * operator hears. State left behind, such as a disconnected GPS or an emptied GUID, is repaired by
 * the next test's ConnectGPS.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Android;
using Android.Bluetooth;
using DependencyServiceInjection.Droid;
using Plugin.BLE;
using Plugin.BLE.Abstractions;
using Xamarin.Forms;
using Xunit;

namespace EvmeBex.Tests
{
    [Collection("App")]
    public class BluetoothTests
    {
        readonly AppFixture objFixture;

        public BluetoothTests(AppFixture pobjFixture)
        {
            objFixture = pobjFixture;
        }

        [Fact]
        public void BluetoothOffClearsTheGPSAndOnConnectsItAgain()
        {
            objFixture.ConnectGPS();
            // Positions are captured before acting so the later log and chat checks see only what
            // this test caused.
            int intLog = Phone.Log.Length, intChat = objFixture.ChatCount;
            Assert.True(AppFixture.Command.SetBluetoothStatus(false));
            Assert.Equal(BluetoothState.Off, CrossBluetoothLE.Current.State);
            Assert.False(App.bolBluetoothGPSConnected);
            Assert.Equal("", App.strGPSData);
            // The cast reaches the implementation's field, which turning Bluetooth off is expected
            // to empty.
            Assert.Equal("", ((SendNativeCommandImplementation)AppFixture.Command).strGPSScannedBefore);
            Assert.Equal(Color.Red, AppFixture.LightGPS);
            Assert.Contains("advertising stopped", Phone.Log[intLog..]);
            // Status arguments are routine, SignalR flag, GPS flag: SignalR is still connected
            // while the GPS is not.
            Assert.True(objFixture.Heard("SendStatus GPS objEventHandlerStateChanged | True | False", intChat));

            // Cleared so that the name check after reconnecting proves the app took the name from
            // the device.
            App.strGPSName = "";
            intLog = Phone.Log.Length;
            intChat = objFixture.ChatCount;
            Assert.True(AppFixture.Command.SetBluetoothStatus(true));
            Assert.Equal(BluetoothState.On, CrossBluetoothLE.Current.State);
            // Yellow is expected first, while the app is advertising and scanning; green follows
            // once the GPS is connected.
            Assert.True(AppFixture.WaitFor(() => AppFixture.LightGPS == Color.Yellow, 10));
            Assert.True(AppFixture.Logged("advertising started: 000004d2-0000-1000-8000-00805f9b34fb connectable True", intLog));
            Assert.True(AppFixture.Logged("ble scan started", intLog));
            Assert.True(AppFixture.Logged("ble connected: C0:FF:EE:00:0A:01", intLog));
            Assert.True(AppFixture.WaitFor(() => App.bolBluetoothGPSConnected));
            // The GPS peripheral was created with "$GP…" sentences, so this shows data from the
            // device reached App.strGPSData.
            Assert.StartsWith("$GP", App.strGPSData);
            Assert.Equal("ProNav GPS", App.strGPSName);
            Assert.Equal(Color.Green, AppFixture.LightGPS);
            Assert.True(objFixture.Heard("SendStatus ReadDataGPS | True | True", intChat));
        }

        [Fact]
        public async Task ToggleReconnectsTheGPSAndPasswordZeroNeverAdvertises()
        {
            objFixture.ConnectGPS();
            // With the password set to 0, the toggle must not start advertising, although the GPS
            // still reconnects.
            App.ushortPhoneBTPassword = 0;
            int intLog = Phone.Log.Length;
            Assert.True(await AppFixture.Command.ToggleBluetoothStatus());
            // Only lines starting with "bluetooth" are kept, and they must read off then on, in
            // that order.
            Assert.Equal(new[] { "bluetooth off", "bluetooth on" }, Phone.Log[intLog..].Where(l => l.StartsWith("bluetooth")));
            Assert.True(AppFixture.WaitFor(() => App.bolBluetoothGPSConnected));
            Assert.DoesNotContain(Phone.Log[intLog..], l => l.StartsWith("advertising started"));
            // Reset here as well as in ConnectGPS, because a later test might read the password
            // before calling it.
            App.ushortPhoneBTPassword = 1234;
        }

        [Fact]
        public async Task ConnectionLostReconnectsAndOtherDevicesAreIgnored()
        {
            objFixture.ConnectGPS();
            // A second peripheral that isn't the configured GPS; its connects and drops must leave
            // the GPS state alone.
            BluetoothDevice objWind = new BluetoothDevice("C0:FF:EE:00:0B:02", "Wind", "$WIMWV,1");
            BluetoothAdapter.DefaultAdapter.Peripherals.Add(objWind);
            int intCount = App.intGPSReconnectCount;
            // This GUID's last group carries the Wind device's address, so the adapter connects to
            // that device.
            await CrossBluetoothLE.Current.Adapter.ConnectToKnownDeviceAsync(new Guid("00000000-0000-0000-0000-C0FFEE000B02"));
            // Drop(false) is the lost-connection case and Drop(true) a clean disconnect; both are
            // tried on the Wind device.
            objWind.Drop(false);
            await CrossBluetoothLE.Current.Adapter.ConnectToKnownDeviceAsync(new Guid("00000000-0000-0000-0000-C0FFEE000B02"));
            objWind.Drop(true);
            // Removed so later scans in the shared fixture don't find it.
            BluetoothAdapter.DefaultAdapter.Peripherals.Remove(objWind);
            Assert.Equal(intCount, App.intGPSReconnectCount);
            Assert.True(App.bolBluetoothGPSConnected);

            int intLog = Phone.Log.Length, intChat = objFixture.ChatCount;
            objFixture.objGPS.Drop(false);
            // The reconnect count rises as soon as Drop returns, while the reconnect itself is
            // awaited through the log and flag below.
            Assert.Equal(intCount + 1, App.intGPSReconnectCount);
            Assert.False(App.bolBluetoothGPSConnected);
            Assert.Equal(Color.Red, AppFixture.LightGPS);
            Assert.True(objFixture.Heard("SendStatus GPS objEventHandlerDeviceConnectionLost", intChat));
            Assert.True(AppFixture.Logged("ble connected: C0:FF:EE:00:0A:01", intLog));
            Assert.True(AppFixture.WaitFor(() => App.bolBluetoothGPSConnected));
            Assert.Equal(Color.Green, AppFixture.LightGPS);
        }

        [Fact]
        public void CleanDisconnectIsCountedAndReportedWithoutReconnecting()
        {
            objFixture.ConnectGPS();
            int intCount = App.intGPSReconnectCount, intLog = Phone.Log.Length, intChat = objFixture.ChatCount;
            // Unlike Drop(false), a clean disconnect is counted and reported but must not lead to
            // a new connection.
            objFixture.objGPS.Drop(true);
            Assert.Equal(intCount + 1, App.intGPSReconnectCount);
            Assert.Equal(Color.Red, AppFixture.LightGPS);
            Assert.True(objFixture.Heard("SendStatus GPS objEventHandlerDeviceDisconnected | True | False", intChat));
            // Waits only 5 seconds, because a "ble connected" line is expected never to appear.
            Assert.False(AppFixture.Logged("ble connected", intLog, 5));
            // The GPS stays disconnected here; the next test's ConnectGPS reconnects it.
            Assert.False(App.bolBluetoothGPSConnected);
        }

        [Fact]
        public void TheLoopKeepsScanningForAGPSOutOfRangeAndEndsOnABadGuid()
        {
            objFixture.ConnectGPS();
            // This GUID's address part matches no peripheral added here, so every scan finds
            // nothing.
            App.strGPSGUID = "00000000-0000-0000-0000-C0FFEE00FFFF";
            AppFixture.Command.SetBluetoothStatus(false);
            int intLog = Phone.Log.Length;
            AppFixture.Command.SetBluetoothStatus(true);
            // Two "ble scan started" lines show the loop starts another scan after one that found
            // nothing.
            Assert.True(AppFixture.WaitFor(() => Phone.Log[intLog..].Count(l => l == "ble scan started") == 2, 30));
            Assert.DoesNotContain(Phone.Log[intLog..], l => l.StartsWith("ble connected"));
            Assert.False(App.bolBluetoothGPSConnected);

            // With an empty GUID, the loop is expected not to scan at all once Bluetooth comes
            // back on.
            App.strGPSGUID = "";
            AppFixture.Command.SetBluetoothStatus(false);
            intLog = Phone.Log.Length;
            AppFixture.Command.SetBluetoothStatus(true);
            Assert.False(AppFixture.Logged("ble scan started", intLog, 8));
        }
    }
}
