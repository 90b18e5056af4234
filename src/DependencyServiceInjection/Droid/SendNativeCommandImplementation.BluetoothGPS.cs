/*
 * Keeps a Bluetooth LE GPS connected and publishes its data through shared EvmeBex.App fields.
 * StartBluetoothGPS subscribes handlers to adapter events. When Bluetooth turns on, the handler
 * waits, may start advertising the phone's password UUID, and runs ConnectToBluetoothGPS. That
 * method loops with growing delays through DoScan and ConnectToKnownDeviceAsync, then hands the
 * device to ReadDataGPS, whose first notification marks the GPS connected. Disconnect and
 * connection-lost handlers only act for the configured GPS GUID, reset App state and turn the
 * indicator red; connection-lost also restarts the loop. The handlers share
 * objCancellationTokenSourceGPSConnection: each new attempt cancels the previous source before
 * replacing it, so only one connect loop stays live.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using System.Timers;
using Android.Bluetooth;
using DependencyServiceInjection.Droid;
using Plugin.BLE;
using Plugin.BLE.Abstractions;
using Plugin.BLE.Abstractions.Contracts;
using Plugin.BLE.Abstractions.Exceptions;
using Plugin.BLE.Abstractions.EventArgs;
using Xamarin.Forms;

using Android.OS;
using Android.Bluetooth.LE;
using ParcelUuid = Android.OS.ParcelUuid;
using Java.Util;
using Android.Runtime;



namespace DependencyServiceInjection.Droid
{
    public partial class SendNativeCommandImplementation : Java.Lang.Object, ISendNativeCommand
    {


        /// <summary>
        /// Reacts to Bluetooth turning on or off. Async void, so nothing awaits it and exceptions
        /// end in the empty catch below.
        /// </summary>
        async private void objEventHandlerStateChanged(object sender, BluetoothStateChangedArgs e, CancellationToken pobjCancellationToken,  IBluetoothLE ble, IAdapter adapter, string strDeviceType)
        {
            try
            {
                if (pobjCancellationToken.IsCancellationRequested)
                {
                    return;
                }


                if (e.NewState == BluetoothState.On)
                {
                    if (objCancellationTokenSourceGPSConnection != null)
                    {
                        // Cancelling the old source makes an earlier connect loop, and the updates
                        // ReadDataGPS registered on it, stop at their next cancellation check.
                        objCancellationTokenSourceGPSConnection.Cancel();
                    }
                    // The source is linked to the caller's token, so cancelling the outer token
                    // also ends this attempt.
                    objCancellationTokenSourceGPSConnection = CancellationTokenSource.CreateLinkedTokenSource(pobjCancellationToken);

                    try
                    {
                        // Waiting 3.5 s lets the adapter settle. A cancellation during the wait
                        // ends the handler here.
                        await Task.Delay(3500, objCancellationTokenSourceGPSConnection.Token);
                    }
                    catch
                    {
                        return;
                    }
                    // A GPS that is still connected needs no new attempt.
                    if (objDeviceGPS != null && objDeviceGPS.State == DeviceState.Connected)
                    {
                        return;
                    }

                    if (EvmeBex.StartupPage.objGUIUpdateClassStartupPage != null)
                    {
                        EvmeBex.StartupPage.objGUIUpdateClassStartupPage.DoColorUpdate("GPS", Xamarin.Forms.Color.Yellow);
                    }

                    // Below Android P the flag is reset, so advertising is restarted on every
                    // Bluetooth-on. From P on it stays set until Bluetooth turns off or a start
                    // fails.
                    if (Android.OS.Build.VERSION.SdkInt >= BuildVersionCodes.P)
                    {
                    }
                    else
                    {
                        bolBLEAdvertising = false;
                    }
                    // Advertising only runs with a non-zero password. The flag is set before the
                    // start, so a failure reported by BleAdvertiseCallback or caught in
                    // StartBLEGattServer clears it again.
                    if (EvmeBex.App.ushortPhoneBTPassword != 0 && bolBLEAdvertising == false)
                    {
                        bolBLEAdvertising = true;
                        StartBLEGattServer();
                    }
                    // The calling-routine name selects the extra pre-delay branch inside
                    // ConnectToBluetoothGPS.
                    await ConnectToBluetoothGPS(adapter, objCancellationTokenSourceGPSConnection, "objEventHandlerStateChanged", ble, strDeviceType);
                }


                if (e.NewState == BluetoothState.Off)
                {
                    EvmeBex.App.CleanupVariablesGPS();
                    // Clearing the cached GUID makes the next DoScan really scan instead of
                    // returning true at once.
                    strGPSScannedBefore = "";
                    EvmeBex.App.ChatSendStatus(strDeviceType + " objEventHandlerStateChanged", EvmeBex.App.bolSignalrRConnected, EvmeBex.App.bolBluetoothGPSConnected);
                    if (EvmeBex.StartupPage.objGUIUpdateClassStartupPage != null)
                    {
                        EvmeBex.StartupPage.objGUIUpdateClassStartupPage.DoColorUpdate("GPS", Xamarin.Forms.Color.Red);
                    }
                    if (objCancellationTokenSourceGPSConnection != null)
                    {
                        // Stops any running connect loop, since it cannot succeed while Bluetooth
                        // is off.
                        objCancellationTokenSourceGPSConnection.Cancel();
                    }
                    if (bolBLEAdvertising)
                    {
                        // The same callback instance passed to StartAdvertising is needed to stop
                        // it.
                        myBluetoothLeAdvertiser.StopAdvertising(myAdvertisingCallback);
                        bolBLEAdvertising = false;
                    }
                }

            }
            catch (Exception ex1)
            {


            }
        }





        /// <summary>
        /// Handles a deliberate disconnect. It resets state but starts no reconnect, unlike the
        /// connection-lost handler.
        /// </summary>
        async private void objEventHandlerDeviceDisconnected(object sender, DeviceEventArgs a, CancellationToken pobjCancellationToken, string strDeviceType)
        {
            try
            {
                // Builds a GUID from the MAC address so it can be compared with the stored GPS
                // GUID: "aa:bb:cc:dd:ee:ff" becomes 00000000-0000-0000-0000-AABBCCDDEEFF. Events
                // from other devices return here.
                Guid guidDeviceGUID = new Guid("00000000-0000-0000-0000-" + a.Device.NativeDevice.ToString().ToUpper().Replace(":", ""));
                Guid guidGPSGUID = new Guid(EvmeBex.App.strGPSGUID.ToUpper());
                if (guidDeviceGUID != guidGPSGUID)
                {
                    return;
                }

                // The counter and cleanup run even when the token is already cancelled. Only the
                // status message is skipped.
                EvmeBex.App.intGPSReconnectCount++;
                EvmeBex.App.CleanupVariablesGPS();

                if (EvmeBex.StartupPage.objGUIUpdateClassStartupPage != null)
                {
                    EvmeBex.StartupPage.objGUIUpdateClassStartupPage.DoColorUpdate("GPS", Xamarin.Forms.Color.Red);
                }

                if (pobjCancellationToken.IsCancellationRequested)
                {
                    return;
                }

                EvmeBex.App.ChatSendStatus(strDeviceType + " objEventHandlerDeviceDisconnected", EvmeBex.App.bolSignalrRConnected, EvmeBex.App.bolBluetoothGPSConnected);
                await Task.Delay(1);
            }
            catch (Exception ex1)
            {

            }
        }




        /// <summary>
        /// Handles an unexpected link loss of the GPS and starts a new connect loop on a fresh
        /// linked source.
        /// </summary>
        async private void objEventHandlerDeviceConnectionLost(object sender, DeviceErrorEventArgs a, CancellationToken pobjCancellationToken,  IBluetoothLE ble,  IAdapter adapter, string strDeviceType)
        {
            try
            {
                Guid guidDeviceGUID = new Guid("00000000-0000-0000-0000-" + a.Device.NativeDevice.ToString().ToUpper().Replace(":", ""));
                Guid guidGPSGUID = new Guid(EvmeBex.App.strGPSGUID.ToUpper());
                if (guidDeviceGUID != guidGPSGUID)
                {
                    return;
                }


                if (objCancellationTokenSourceGPSConnection != null)
                {
                    objCancellationTokenSourceGPSConnection.Cancel();
                }
                objCancellationTokenSourceGPSConnection = CancellationTokenSource.CreateLinkedTokenSource(pobjCancellationToken);


                EvmeBex.App.intGPSReconnectCount++;
                EvmeBex.App.CleanupVariablesGPS();
                if (EvmeBex.StartupPage.objGUIUpdateClassStartupPage != null)
                {
                    EvmeBex.StartupPage.objGUIUpdateClassStartupPage.DoColorUpdate("GPS", Xamarin.Forms.Color.Red);
                }


                // True only when the outer token was already cancelled, because the new source is
                // linked to it.
                if (objCancellationTokenSourceGPSConnection.IsCancellationRequested)
                {
                    return;
                }

                // With Bluetooth off, reconnecting is left to the state-changed handler when
                // Bluetooth comes back on.
                if (ble.State != BluetoothState.On)
                {
                    return;
                }


                try
                {
                    EvmeBex.App.ChatSendStatus(strDeviceType + " objEventHandlerDeviceConnectionLost", EvmeBex.App.bolSignalrRConnected, EvmeBex.App.bolBluetoothGPSConnected);
                    await ConnectToBluetoothGPS(adapter, objCancellationTokenSourceGPSConnection, "objEventHandlerDeviceConnectionLost", ble, strDeviceType);
                }
                catch (Exception ex1)
                {
                }
            }
            catch (Exception ex1)
            {
            }
        }





        /// <summary>
        /// Retries until objDeviceGPS reports Connected. It stops on cancellation, an unparsable
        /// GPS GUID, or Bluetooth going off; in that last case it cancels the source itself.
        /// </summary>
        async private Task ConnectToBluetoothGPS(IAdapter adapter, CancellationTokenSource pobjCancellationTokenSource, string pstrCallingRoutine, IBluetoothLE ble, string strDeviceType)
        {
            try
            {

                if (pstrCallingRoutine == "objEventHandlerStateChanged")
                {
                    int intDelay = 0;


                    if (EvmeBex.App.strGPSGUID != "" && EvmeBex.App.bolBluetoothGPSConnected == false)
                    {
                    }


                    if (EvmeBex.App.strBatteryGUID != "" && EvmeBex.App.bolBluetoothBatteryConnected == false)
                    {
                    }


                    if (EvmeBex.App.strHornGUID != "" && EvmeBex.App.bolBluetoothHornConnected == false)
                    {
                    }


                    if (EvmeBex.App.strWindGUID != "" && EvmeBex.App.bolBluetoothWindConnected == false)
                    {
                    }


                    try
                    {
                        // intDelay stays 0 here, so this only turns an already-cancelled token
                        // into an early return, because Task.Delay on a cancelled token fails at
                        // once.
                        await Task.Delay(intDelay, pobjCancellationTokenSource.Token);
                    }
                    catch
                    {
                        return;
                    }
                }





                int intReconnectCounter = 0;
                bool bolExitLoop = false;

                do
                {
                    if (pobjCancellationTokenSource.IsCancellationRequested)
                    {
                        return;
                    }

                    // The first two passes wait 2 s and every later pass waits 30 s, so attempts
                    // start at about 2 s, 4 s, 34 s, 64 s and so on.
                    if (intReconnectCounter <= 1)
                    {
                        intReconnectCounter++;
                        try
                        {
                            await Task.Delay(2000, pobjCancellationTokenSource.Token);
                        }
                        catch
                        {
                            return;
                        }
                    }
                    else
                    {
                        intReconnectCounter++;
                        try
                        {
                            await Task.Delay(30000, pobjCancellationTokenSource.Token);
                        }
                        catch
                        {
                            return;
                        }
                    }


                    if (ble.State == BluetoothState.On)
                    {


                        // Skipped while App already reports the GPS connected or a scan is still
                        // running; the loop then just waits again.
                        if (EvmeBex.App.bolBluetoothGPSConnected == false && adapter.IsScanning == false)
                        { 
                            if (pobjCancellationTokenSource.IsCancellationRequested)
                            {
                                return;
                            }


                            
                                // An attempt is made only when there is no device yet or it is
                                // neither Connected nor Connecting.
                                bool bolDeviceGPSState = false;
                                if (objDeviceGPS != null && objDeviceGPS.State == DeviceState.Connected)
                                {
                                    bolDeviceGPSState = false;
                                }
                                else if (objDeviceGPS != null && objDeviceGPS.State == DeviceState.Connecting)
                                {
                                    bolDeviceGPSState = false;
                                }
                                else
                                {
                                    bolDeviceGPSState = true;
                                }
                                if (bolDeviceGPSState)
                                {
                                try
                                {
                                    if (pobjCancellationTokenSource.IsCancellationRequested)
                                    {
                                        return;
                                    }

                                    Guid guidGPSGUID;
                                    // An unparsable stored GUID ends the loop for good rather than
                                    // retrying.
                                    if (Guid.TryParse(EvmeBex.App.strGPSGUID, out guidGPSGUID))
                                    {
                                        // The scan goes through the ISendNativeCommand that
                                        // DependencyService resolves, and passes the same token,
                                        // so a cancellation also ends the scan.
                                        if (await DependencyService.Get<ISendNativeCommand>().DoScan("PRONAV", EvmeBex.App.strGPSGUID, pobjCancellationTokenSource.Token) == true)
                                        {
                                            try
                                            {
                                                // The 1.5 s wait after a successful scan comes
                                                // before the connect call.
                                                await Task.Delay(1500, pobjCancellationTokenSource.Token);
                                            }
                                            catch
                                            {
                                                return;
                                            }

                                            if (pobjCancellationTokenSource.IsCancellationRequested)
                                            {
                                                return;
                                            }

                                            // In Plugin.BLE these arguments are autoConnect false
                                            // and forceBleTransport true.
                                            ConnectParameters connectParameters = new ConnectParameters(false, true);

                                            objDeviceGPS = await adapter.ConnectToKnownDeviceAsync(
                                               new Guid(EvmeBex.App.strGPSGUID), connectParameters, pobjCancellationTokenSource.Token);

                                            if (pobjCancellationTokenSource.IsCancellationRequested)
                                            {
                                                return;
                                            }



                                            if (objDeviceGPS.Name != null)
                                            {
                                                EvmeBex.App.strGPSName = objDeviceGPS.Name;
                                            }

                                            // The connected flag stays false here. Only the first
                                            // notification in ReadDataGPS sets it to true.
                                            EvmeBex.App.bolBluetoothGPSConnected = false;

                                            EvmeBex.App.ChatSendStatus("ConnectToBLEGPS", EvmeBex.App.bolSignalrRConnected, EvmeBex.App.bolBluetoothGPSConnected);

                                            if (pobjCancellationTokenSource.IsCancellationRequested)
                                            {
                                                return;
                                            }


                                            // ReadDataGPS is async void and not awaited, so the
                                            // loop reaches the Connected check below without
                                            // waiting for the subscription.
                                            ReadDataGPS(objDeviceGPS, pobjCancellationTokenSource);
                                        }
                                        else
                                        {
                                            // In a do-while, continue jumps to the loop condition;
                                            // bolExitLoop is still false, so the next pass waits
                                            // and scans again.
                                            continue;
                                        }
                                    }
                                    else
                                    {
                                        return;
                                    }
                                }
                                catch (DeviceConnectionException exc1)
                                {
                                    SendToastStatic("BLE " + strDeviceType + " failure " + exc1.Message, "LONG");
                                    // After a failed connect the cached scan is cleared, so the
                                    // next pass rescans before connecting.
                                    strGPSScannedBefore = "";
                                }
                                catch (Exception exc2)
                                {
                                    SendToastStatic("BLE " + strDeviceType + " failure2 " + exc2.Message, "LONG");
                                    strGPSScannedBefore = "";
                                }



                                // The loop ends only once the device reports Connected. Otherwise
                                // the next pass waits its delay and retries.
                                if (objDeviceGPS != null && objDeviceGPS.State == DeviceState.Connected)
                                {
                                    bolExitLoop = true;
                                }

                            }




                        }
                    }
                    else
                    {
                        // Cancelling the shared source also stops the updates ReadDataGPS
                        // registered on it.
                        if (pobjCancellationTokenSource != null)
                        {
                            pobjCancellationTokenSource.Cancel();
                        }
                        return;
                    }
                } while (bolExitLoop == false);

            }
            catch (Exception exc1)
            {

            }
        }



        /// <summary>
        /// GUID of the last successful scan. DoScan returns true for it without scanning; it is
        /// cleared when Bluetooth turns off and after each failed connect.
        /// </summary>
        public string strGPSScannedBefore = "";

        /// <summary>
        /// Subscribes the three handlers for the GPS and, with Bluetooth already on, runs the
        /// Bluetooth-on path once.
        /// </summary>
        public void StartBluetoothGPS(CancellationToken pobjCancellationToken)
        {
            IBluetoothLE ble = CrossBluetoothLE.Current;
            IAdapter adapter = CrossBluetoothLE.Current.Adapter;
            // Each lambda captures the same token, ble and adapter, so every later event runs with
            // the values from this call.
            ble.StateChanged += (s, e) => objEventHandlerStateChanged(s, e, pobjCancellationToken, ble, adapter, "GPS");
            adapter.DeviceDisconnected += (s, a) => objEventHandlerDeviceDisconnected(s, a, pobjCancellationToken, "GPS");
            adapter.DeviceConnectionLost += (s, a) => objEventHandlerDeviceConnectionLost(s, a, pobjCancellationToken, ble, adapter, "GPS");
            if (ble.State == BluetoothState.On)
            {
                objEventHandlerStateChanged(ble, new BluetoothStateChangedArgs(BluetoothState.Off, BluetoothState.On), pobjCancellationToken, ble, adapter, "GPS");
            }
        }

        /// <summary>
        /// Scans until the device with pstrGUID is discovered (true), or the scan times out or is
        /// cancelled (false). A GUID found before is not scanned for again.
        /// </summary>
        public async Task<bool> DoScan(string pstrDeviceType, string pstrGUID, CancellationToken pobjCancellationToken)
        {
            // A cached match skips the scan, so a reconnect to the same device goes straight to
            // connecting.
            if (strGPSScannedBefore == pstrGUID)
            {
                return true;
            }
            IAdapter adapter = CrossBluetoothLE.Current.Adapter;
            bool bolFound = false;
            // Sets bolFound when the wanted device is seen. Its stop request is not awaited, so
            // the pending StartScanningForDevicesAsync completes once scanning stops.
            EventHandler<DeviceEventArgs> objEventHandlerDeviceDiscovered = (s, a) =>
            {
                if (a.Device.Id == new Guid(pstrGUID))
                {
                    bolFound = true;
                    adapter.StopScanningForDevicesAsync();
                }
            };
            adapter.DeviceDiscovered += objEventHandlerDeviceDiscovered;
            try
            {
                await adapter.StartScanningForDevicesAsync(cancellationToken: pobjCancellationToken);
            }
            finally
            {
                // Unsubscribing in finally keeps handlers from piling up on the shared adapter
                // across scans, even when the scan throws.
                adapter.DeviceDiscovered -= objEventHandlerDeviceDiscovered;
            }
            if (bolFound)
            {
                strGPSScannedBefore = pstrGUID;
            }
            return bolFound;
        }

        /// <summary>
        /// Subscribes to the GPS's notifying characteristic and keeps each sentence in App. The
        /// first one marks the GPS connected. Cancelling the source stops the updates.
        /// </summary>
        async private void ReadDataGPS(IDevice pobjDevice, CancellationTokenSource pobjCancellationTokenSource)
        {
            try
            {
                // Walks services in the order the device returns them and uses only the first
                // characteristic that supports updates.
                foreach (IService objService in await pobjDevice.GetServicesAsync())
                {
                    foreach (ICharacteristic objCharacteristic in await objService.GetCharacteristicsAsync())
                    {
                        if (!objCharacteristic.CanUpdate)
                        {
                            continue;
                        }
                        objCharacteristic.ValueUpdated += (s, a) =>
                        {
                            if (pobjCancellationTokenSource.IsCancellationRequested)
                            {
                                return;
                            }
                            // Each notification replaces the stored string, so App only holds the
                            // latest value.
                            EvmeBex.App.strGPSData = a.Characteristic.StringValue;
                            // Only the first value after a connect marks the GPS connected, turns
                            // the indicator green and sends a status. Later values just update the
                            // data.
                            if (!EvmeBex.App.bolBluetoothGPSConnected)
                            {
                                EvmeBex.App.bolBluetoothGPSConnected = true;
                                if (EvmeBex.StartupPage.objGUIUpdateClassStartupPage != null)
                                {
                                    EvmeBex.StartupPage.objGUIUpdateClassStartupPage.DoColorUpdate("GPS", Xamarin.Forms.Color.Green);
                                }
                                EvmeBex.App.ChatSendStatus("ReadDataGPS", EvmeBex.App.bolSignalrRConnected, EvmeBex.App.bolBluetoothGPSConnected);
                            }
                        };
                        await objCharacteristic.StartUpdatesAsync();
                        // Ties the subscription's lifetime to the connect source: cancelling it,
                        // for example on a new attempt or Bluetooth off, stops updates.
                        pobjCancellationTokenSource.Token.Register(() => objCharacteristic.StopUpdatesAsync());
                        // Returning after the first subscription leaves any other notifying
                        // characteristics unsubscribed.
                        return;
                    }
                }
            }
            catch (Exception ex1)
            {
            }
        }

        /// <summary>
        /// Advertises the phone as connectable, with the password as its 16-bit service UUID.
        /// </summary>
        private void StartBLEGattServer()
        {
            try
            {
                // StartAdvertising reports success or failure later through the callback, not by
                // throwing.
                myBluetoothLeAdvertiser = BluetoothAdapter.DefaultAdapter.BluetoothLeAdvertiser;
                myAdvertisingCallback = new BleAdvertiseCallback(this);
                AdvertiseSettings objAdvertiseSettings = new AdvertiseSettings.Builder().SetConnectable(true).Build();
                // X4 pads the password to four hex digits inside the Bluetooth base UUID: a
                // password of 26 gives 0000001A-0000-1000-8000-00805F9B34FB.
                AdvertiseData objAdvertiseData = new AdvertiseData.Builder()
                    .AddServiceUuid(new ParcelUuid(UUID.FromString("0000" + EvmeBex.App.ushortPhoneBTPassword.ToString("X4") + "-0000-1000-8000-00805F9B34FB")))
                    .Build();
                myBluetoothLeAdvertiser.StartAdvertising(objAdvertiseSettings, objAdvertiseData, myAdvertisingCallback);
            }
            catch (Exception ex1)
            {
                // Clearing the flag lets the next Bluetooth-on attempt advertising again.
                bolBLEAdvertising = false;
            }
        }

        /// <summary>
        /// A failed start clears the advertising flag, so the next Bluetooth-on tries again.
        /// </summary>
        private class BleAdvertiseCallback : AdvertiseCallback
        {
            /// <summary>
            /// Back-reference needed because an Android callback object cannot otherwise reach the
            /// outer instance's flag.
            /// </summary>
            readonly SendNativeCommandImplementation objSendNativeCommandImplementation;

            public BleAdvertiseCallback(SendNativeCommandImplementation pobjSendNativeCommandImplementation)
            {
                objSendNativeCommandImplementation = pobjSendNativeCommandImplementation;
            }

            public override void OnStartFailure(AdvertiseFailure errorCode)
            {
                objSendNativeCommandImplementation.bolBLEAdvertising = false;
            }
        }
    }
}
