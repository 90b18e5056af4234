// Plays Android's part for the app, and no more: sets up the stand-in phone (a battery, storage,
// a GPS in range at the settings' GPS Guid), starts the server stand-in at the settings' URL with
// the update files, launches MainActivity the way Android does, and keeps running until stopped.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading;
using Android;
using Android.Bluetooth;
using Microsoft.Extensions.Hosting;

Dictionary<string, string> dictSettings = JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "settings.json")));
string strFolder = Directory.CreateTempSubdirectory("evmebex").FullName;
string strServerFolder = Directory.CreateDirectory(Path.Combine(strFolder, "server")).FullName;
foreach (string strFile in new[] { "EvmeBex.Android.apk", "EvmeBex.AndroidBeta.apk", "ProNavLoaderWBTToggleandWiFi-0.0.10.apk", dictSettings["ProNavPNFName"] })
{
    File.WriteAllBytes(Path.Combine(strServerFolder, strFile), new byte[100000]);
}
File.WriteAllText(Path.Combine(strServerFolder, "EvmeBex.Android.apk.version"), "1.0.10");
File.WriteAllText(Path.Combine(strServerFolder, "EvmeBex.AndroidBeta.apk.version"), "1.0.10");
Microsoft.AspNetCore.Builder.WebApplication objServer = BotServer.Server.Start(strServerFolder, dictSettings["BaseURL"]);

Android.OS.Environment.ExternalStorageDirectory = new Java.IO.File(Directory.CreateDirectory(Path.Combine(strFolder, "sdcard", "download")).Parent.FullName);
Phone.Battery["level"] = 80;
Phone.Battery["scale"] = 100;
Phone.Battery["status"] = (int)Android.OS.BatteryStatus.Charging;
Phone.Battery["plugged"] = (int)Android.OS.BatteryPlugged.Usb;
Phone.Battery["temperature"] = 312;
string strAddressHex = dictSettings["GPSGUID"].Substring(24);
string strAddress = string.Join(":", Enumerable.Range(0, 6).Select(i => strAddressHex.Substring(i * 2, 2)));
BluetoothAdapter.DefaultAdapter.Peripherals.Add(new BluetoothDevice(strAddress, "ProNav GPS",
    "$GPGGA,123519,4807.038,N,01131.000,E,1,08,0.9,545.4,M,46.9,M,,*47",
    "$GPRMC,123519,A,4807.038,N,01131.000,E,022.4,084.4,230394,003.1,W*6A"));

new Android.App.Instrumentation().CallActivityOnCreate(new EvmeBex.Droid.MainActivity(), null);
Timer objTimer = new Timer(_ => Console.WriteLine("app: GPS " + (EvmeBex.App.bolBluetoothGPSConnected ? EvmeBex.App.strGPSData : "not connected")), null, 0, 3000);
objServer.WaitForShutdown();
