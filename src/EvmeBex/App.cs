/*
 * Holds the app's shared state in static fields and reports to the server over SignalR. The
 * constructor loads settings.json from the program folder into the static settings and shows
 * StartupPage. OnStart then connects a hub at BaseURL plus "chathub" and starts the Bluetooth GPS
 * through the registered ISendNativeCommand. The status fields, such as bolBluetoothGPSConnected
 * and strGPSData, are public, and CleanupVariablesGPS clears the GPS pair. Every Chat helper
 * funnels into ChatSend, which sends only once the hub has connected.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using System.Threading;
using DependencyServiceInjection;
using Microsoft.AspNetCore.SignalR.Client;
using Xamarin.Forms;

namespace EvmeBex
{
    public class App : Application
    {
        public static string strBaseURL;
        public static string strProNavPNFName;
        public static string strModemName;
        public static string strGPSGUID;
        public static ushort ushortPhoneBTPassword;
        public static string strBatteryGUID = "";
        public static string strHornGUID = "";
        public static string strWindGUID = "";
        public static string strGPSName = "";
        public static string strGPSData = "";
        public static double dblBotPhoneBatteryTemp;
        public static int intGPSReconnectCount;
        public static bool bolProvisioningSuccessfulEver;
        public static bool bolTriggerNetworkSelectionLookup;
        public static bool bolSignalrRConnected;
        public static bool bolBluetoothGPSConnected;
        public static bool bolBluetoothBatteryConnected;
        public static bool bolBluetoothHornConnected;
        public static bool bolBluetoothWindConnected;

        static HubConnection objHubConnection;
        readonly CancellationTokenSource objCancellationTokenSourceBluetooth = new CancellationTokenSource();

        public App()
        {
            // Each key read below must be present, or the indexer throws KeyNotFoundException.
            // PhoneBTPassword must parse as a whole number from 0 to 65535.
            Dictionary<string, string> dictSettings = JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "settings.json")));
            strBaseURL = dictSettings["BaseURL"];
            strGPSGUID = dictSettings["GPSGUID"];
            ushortPhoneBTPassword = ushort.Parse(dictSettings["PhoneBTPassword"]);
            strModemName = dictSettings["ModemName"];
            strProNavPNFName = dictSettings["ProNavPNFName"];
            MainPage = new StartupPage();
        }

        /// <summary>
        /// A failed hub connection is swallowed and leaves bolSignalrRConnected false, so the Chat
        /// helpers stay silent. The GPS is started either way, but only after the connection
        /// attempt has finished.
        /// </summary>
        protected override async void OnStart()
        {
            try
            {
                // This is plain concatenation, so BaseURL needs its trailing slash; without it,
                // "chathub" is glued onto the last path segment.
                objHubConnection = new HubConnectionBuilder().WithUrl(strBaseURL + "chathub").Build();
                await objHubConnection.StartAsync();
                bolSignalrRConnected = true;
                ChatSendStatus("OnStart", bolSignalrRConnected, bolBluetoothGPSConnected);
            }
            catch (Exception)
            {
            }
            DependencyService.Get<ISendNativeCommand>().StartBluetoothGPS(objCancellationTokenSourceBluetooth.Token);
        }

        public static void ChatSendStatus(string pstrRoutine, bool pbolSignalRConnected, bool pbolGPSConnected)
        {
            ChatSend("SendStatus", pstrRoutine, pbolSignalRConnected, pbolGPSConnected);
        }

        public static void ChatSendNotice(string pstrNotice)
        {
            ChatSend("SendNotice", pstrNotice);
        }

        public static void ChatSendWarning(string pstrWarning)
        {
            ChatSend("SendWarning", pstrWarning);
        }

        public static void SendUpdateProgress(string pstrID, string pstrText, int pintPercent)
        {
            ChatSend("SendUpdateProgress", pstrID, pstrText, pintPercent);
        }

        static void ChatSend(string pstrMethod, params object[] parrArgs)
        {
            if (bolSignalrRConnected)
            {
                // The send's task is not awaited, so callers return at once. The arguments reach
                // the hub method in order; for example, SendStatus gets the routine name, then the
                // SignalR flag, then the GPS flag.
                objHubConnection.SendCoreAsync(pstrMethod, parrArgs);
            }
        }

        public static void CleanupVariablesGPS()
        {
            bolBluetoothGPSConnected = false;
            strGPSData = "";
        }
    }
}
