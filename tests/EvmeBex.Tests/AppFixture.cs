/*
 * Integration-test fixture for the bot app. It runs the bot server in-process on a free loopback
 * port, rewrites settings.json so the app's BaseURL points at that server, and adds the GPS
 * peripheral to the default Bluetooth adapter. It then connects an operator to the chat hub,
 * starts MainActivity, and blocks until the app reports its SignalR connection. Tests read shared
 * state through Command, LightGPS, ChatCount, Heard and Logged. Because each check polls, a test
 * records the log or chat position before it acts and then looks only at entries from that index
 * on.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text.Json;
using System.Threading;
using Android;
using Android.Bluetooth;
using DependencyServiceInjection;
using Microsoft.AspNetCore.SignalR.Client;
using Xamarin.Forms;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace EvmeBex.Tests
{
    /// <summary>
    /// Every test class marked [Collection("App")] receives this one shared AppFixture instance, so
    /// the server, the settings and the running app are set up once. Each test must therefore
    /// restore any App field it changes.
    /// </summary>
    [CollectionDefinition("App")]
    public class AppCollection : ICollectionFixture<AppFixture>
    {
    }

    /// <summary>
    /// Starts the server stand-in on a free port, points the settings at it, sets up the phone with
    /// the GPS in range, and launches MainActivity as Android does. An operator listens on the chat.
    /// </summary>
    public class AppFixture
    {
        /// <summary>
        /// Folder the server answers from; UpdateTests write APKs and their .version files here.
        /// </summary>
        public readonly string strServerFolder;
        /// <summary>
        /// Sits under the sdcard folder that becomes ExternalStorageDirectory, so files the app
        /// downloads land here.
        /// </summary>
        public readonly string strDownloadFolder;
        public readonly string strURL;
        /// <summary>
        /// GPS GUID read from settings.json, kept so ConnectGPS can restore it after a test
        /// overwrites App.strGPSGUID.
        /// </summary>
        public readonly string strGPSGUID;
        public readonly BluetoothDevice objGPS = new BluetoothDevice("C0:FF:EE:00:0A:01", "ProNav GPS", "$GPGGA,1", "$GPRMC,2");
        /// <summary>
        /// Chat lines the operator heard; hub callbacks and test threads both touch it, so every
        /// access locks it.
        /// </summary>
        readonly List<string> lstChat = new List<string>();

        public AppFixture()
        {
            string strFolder = Directory.CreateTempSubdirectory("evmebex-tests").FullName;
            strServerFolder = Directory.CreateDirectory(Path.Combine(strFolder, "server")).FullName;
            strDownloadFolder = Directory.CreateDirectory(Path.Combine(strFolder, "sdcard", "download")).FullName;
            Android.OS.Environment.ExternalStorageDirectory = new Java.IO.File(Path.Combine(strFolder, "sdcard"));
            // Port 0 lets the OS choose a port, and after StartAsync the app's Urls hold the real
            // bound address. The trailing "/" lets paths such as "chathub" be appended directly.
            strURL = BotServer.Server.Start(strServerFolder, "http://127.0.0.1:0").Urls.First() + "/";

            // settings.json must be rewritten before MainActivity starts at the end of the
            // constructor, or the app would read the old BaseURL.
            string strSettingsFile = Path.Combine(AppContext.BaseDirectory, "settings.json");
            Dictionary<string, string> dictSettings = JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(strSettingsFile));
            dictSettings["BaseURL"] = strURL;
            File.WriteAllText(strSettingsFile, JsonSerializer.Serialize(dictSettings));
            strGPSGUID = dictSettings["GPSGUID"];
            BluetoothAdapter.DefaultAdapter.Peripherals.Add(objGPS);

            // The hub relays to Clients.Others, so this connection hears only what the app sends.
            // It starts before the activity so the app's OnStart status is caught.
            HubConnection objOperator = new HubConnectionBuilder().WithUrl(strURL + "chathub").Build();
            // Each handler stores the method name and its arguments joined by " | ", e.g.
            // "SendStatus OnStart | True | False", which is the prefix format Heard matches.
            objOperator.On<string, bool, bool>("SendStatus", (a, b, c) => Heard("SendStatus", a, b, c));
            objOperator.On<string>("SendNotice", a => Heard("SendNotice", a));
            objOperator.On<string>("SendWarning", a => Heard("SendWarning", a));
            objOperator.On<string, string, int>("SendUpdateProgress", (a, b, c) => Heard("SendUpdateProgress", a, b, c));
            objOperator.StartAsync().Wait();

            new Android.App.Instrumentation().CallActivityOnCreate(new Droid.MainActivity(), null);
            WaitFor(() => App.bolSignalrRConnected);
        }

        public static ISendNativeCommand Command => DependencyService.Get<ISendNativeCommand>();
        /// <summary>
        /// Casts the current MainPage; an InvalidCastException follows if any other page is
        /// showing.
        /// </summary>
        public static Color LightGPS => ((StartupPage)Application.Current.MainPage).boxViewGPS.Color;
        public int ChatCount { get { lock (lstChat) { return lstChat.Count; } } }

        void Heard(string pstrMethod, params object[] parrArgs)
        {
            lock (lstChat) { lstChat.Add(pstrMethod + " " + string.Join(" | ", parrArgs)); }
        }

        /// <summary>Waits for a chat message from index pintFrom on that starts with pstrText.</summary>
        public bool Heard(string pstrText, int pintFrom, int pintSeconds = 20) =>
            WaitFor(() => { lock (lstChat) { return lstChat.Skip(pintFrom).Any(l => l.StartsWith(pstrText)); } }, pintSeconds);

        /// <summary>Waits for a line of the phone's log from index pintFrom on that starts with pstrText.</summary>
        public static bool Logged(string pstrText, int pintFrom, int pintSeconds = 20) =>
            WaitFor(() => Phone.Log.Skip(pintFrom).Any(l => l.StartsWith(pstrText)), pintSeconds);

        /// <summary>A URL on this machine where nothing listens.</summary>
        public static string ClosedURL()
        {
            // Binds a loopback listener on port 0 so the OS assigns a port, then closes it and
            // builds the URL from its endpoint. Tests use the result to make server requests fail.
            TcpListener objListener = new TcpListener(IPAddress.Loopback, 0);
            objListener.Start();
            objListener.Stop();
            return "http://127.0.0.1:" + ((IPEndPoint)objListener.LocalEndpoint).Port + "/";
        }

        /// <summary>
        /// Polls every 100 ms until the condition holds or pintSeconds pass, then returns false on
        /// timeout.
        /// </summary>
        public static bool WaitFor(Func<bool> pfuncCondition, int pintSeconds = 20)
        {
            DateTime dtEnd = DateTime.Now.AddSeconds(pintSeconds);
            while (!pfuncCondition() && DateTime.Now < dtEnd)
            {
                Thread.Sleep(100);
            }
            // Evaluates the condition once more, so a condition that turns true just as the
            // deadline passes is still reported as true.
            return pfuncCondition();
        }

        /// <summary>Restores the settings' GPS and password and has the GPS connected.</summary>
        public void ConnectGPS()
        {
            // Tests change the GUID and the password, so both are reset to the settings values
            // before reconnecting.
            App.strGPSGUID = strGPSGUID;
            App.ushortPhoneBTPassword = 1234;
            if (!App.bolBluetoothGPSConnected)
            {
                // Switching Bluetooth off and back on is how the app is made to scan and connect
                // again.
                Command.SetBluetoothStatus(false);
                Command.SetBluetoothStatus(true);
            }
            // Fails the calling test if the GPS isn't connected within 30 seconds.
            Assert.True(WaitFor(() => App.bolBluetoothGPSConnected, 30));
        }
    }
}
