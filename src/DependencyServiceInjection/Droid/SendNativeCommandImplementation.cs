/*
 * Runs device-level commands for a Xamarin.Forms app on Android. Most of the work goes through
 * root shell commands launched with "su -c": reboot, power-off, app restart, airplane, mobile-data
 * and auto-time toggles, preferred network mode and modem operator selection. Alongside these it
 * handles speech output, toasts, connectivity checks, and Wi-Fi and Bluetooth switching. The
 * self-update path runs CheckVersions or CheckVersionsBeta, whose DownloadStringCompleted handler
 * parses the server's dotted version; CompareVersions or CompareVersionsBeta weighs it against the
 * installed VersionName, and a newer server version starts a resumable ranged download into the
 * external download folder followed by "pm install -r". The static context field must be set
 * before an instance is built and before nearly every call, and intMostRecentUpdatePercentageAPK
 * is progress state shared by all the download methods.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Android.App;
using Android.Bluetooth;
using Android.Bluetooth.LE;
using Android.Content;
using Android.Content.PM;
using Android.Media;
using Android.OS;
using Android.Speech.Tts;
using Android.Widget;
using Java.IO;
using Java.Lang;
using Plugin.BLE;
using Plugin.BLE.Abstractions;
using Plugin.BLE.Abstractions.Contracts;
using Xamarin.Forms;
using ToastLength = Android.Widget.ToastLength;
using static Android.Bluetooth.BluetoothAdapter;
using System.Net;
using System.Threading.Tasks;
using WifiManager = Android.Net.Wifi.WifiManager;
using System.Text.RegularExpressions;
using System.Security.Cryptography;
using DependencyServiceInjection.Droid;
using Xamarin;
using Exception = System.Exception;
using File = Java.IO.File;
using IOException = Java.IO.IOException;
using Math = System.Math;

namespace DependencyServiceInjection.Droid
{
    public partial class SendNativeCommandImplementation : Java.Lang.Object, ISendNativeCommand
    {
        /// <summary>
        /// Static, so every instance sees the same device references; the private setters let only
        /// this class assign them.
        /// </summary>
        public static IDevice objDeviceGPS { get; private set; }
        public static IDevice objDeviceWind { get; private set; }
        public static IDevice objDeviceHorn { get; private set; }
        public static IDevice objDeviceBattery { get; private set; }

        /// <summary>
        /// Last download percentage sent as progress. Every download method reads and writes it so
        /// the same value is not reported twice, and no method here sets it back to zero, so it
        /// carries over from one download to the next.
        /// </summary>
        int intMostRecentUpdatePercentageAPK = 0;
        /// <summary>
        /// This initializer runs during construction and reads the static context, so context has
        /// to be set before the first instance is created. The null argument means no init listener
        /// is attached, and the string picks the speech engine package.
        /// </summary>
        Android.Speech.Tts.TextToSpeech textToSpeech = new Android.Speech.Tts.TextToSpeech(context, null, "com.google.android.tts");

        bool bolWriteDataGPSLocked;

        public static int WiFiNetworkId;
        public static string strGoProSSID;
        public string strManualNetworkSelection = "";

        bool bolGoProConfigurationSet = false;

        private System.Threading.CancellationTokenSource objCancellationTokenSourceCamera;

        bool bolBLEAdvertising = false;

        private System.Threading.CancellationTokenSource objCancellationTokenSourceGPSConnection = null;

        static string strGPSBootloaderBLEMessage;
        private System.Threading.CancellationTokenSource objCancellationTokenSourceHornConnection = null;
        private System.Threading.CancellationTokenSource objCancellationTokenSourceWindConnection = null;
        private BluetoothLeAdvertiser myBluetoothLeAdvertiser;
        private BleAdvertiseCallback myAdvertisingCallback;
        private System.Threading.CancellationTokenSource objCancellationTokenSourceBatteryConnection = null;
        /// <summary>
        /// Shared by every instance and by SendToastStatic for system services, package info and
        /// toasts; while it is null most methods fail inside their catch blocks and silently do
        /// nothing.
        /// </summary>
        public static Context context;

        /// <summary>
        /// A public parameterless constructor lets the class be created without arguments, for
        /// example through Xamarin.Forms DependencyService; everything it relies on comes from
        /// field initializers and the static context.
        /// </summary>
        public SendNativeCommandImplementation() { }


        /// <summary>
        /// async void, so callers cannot await it or see errors; a missing su binary or a refused
        /// root request ends in the empty catch.
        /// </summary>
        public async void Reboot()
        {
            try
            {
                // "reboot" runs inside the root shell, and WaitForAsync completes when that
                // process exits.
                await Runtime.GetRuntime().Exec(new string[] { "su", "-c", "reboot" }).WaitForAsync();
            }
            catch (Exception)
            {

            }
        }
        public async void RestartApp()
        {
            try
            {
                string strAppPackageName = context.PackageName;
                // The three steps are joined with ';' in one root shell so they run in order:
                // force-stop this package, wait 3 seconds, then start the activity by its fixed
                // component name, which is not built from strAppPackageName.
                await Runtime.GetRuntime().Exec(new string[] { "su", "-c", "am force-stop " + strAppPackageName + ";sleep 3;am start -n EvmeBex.Android/evmeBex.Droid.MainActivity" }).WaitForAsync();
            }
            catch (Exception)
            { }
        }
        public async void AutoTimeToggle()
        {
            try
            {
                //Toggle auto time on a Pixel 2 phone helps get the correct time + applying critical updates
                string strNetworkCommand = $@"settings put global auto_time 0;sleep 5;settings put global auto_time 1";
                // One root shell runs both writes with a 5 second sleep between them, and the
                // await holds the method until the shell exits.
                await Runtime.GetRuntime().Exec(new string[] { "su", "-c", strNetworkCommand }).WaitForAsync();
            }
            catch (Exception) { }
        }
        public async void AirplaneToggle()
        {
            try
            {
                // Each write of airplane_mode_on is followed by the AIRPLANE_MODE broadcast with a
                // matching state extra, so the setting and the notification agree; airplane mode
                // stays on for about 5 seconds.
                string strNetworkCommand = $@"settings put global airplane_mode_on 1;am broadcast -a android.intent.action.AIRPLANE_MODE --ez state true;sleep 5;settings put global airplane_mode_on 0;am broadcast -a android.intent.action.AIRPLANE_MODE --ez state false";
                await Runtime.GetRuntime().Exec(new string[] { "su", "-c", strNetworkCommand }).WaitForAsync();
            }
            catch (Exception) { }
        }
        public async void MobileDataToggle()
        {
            try
            {
                string strNetworkCommand = $@"svc data disable;sleep 5;svc data enable";
                // Turns mobile data off with svc, waits 5 seconds and turns it back on, all in one
                // root shell.
                await Runtime.GetRuntime().Exec(new string[] { "su", "-c", strNetworkCommand }).WaitForAsync();
            }
            catch (Exception) { }
        }
        public void KillApp()
        {
            try
            {
                string strAppPackageName = context.PackageName;
                // The task from WaitForAsync is not awaited, so the method returns as soon as the
                // process starts; force-stopping its own package then ends this app.
                Runtime.GetRuntime().Exec(new string[] { "su", "-c", "am force-stop " + strAppPackageName }).WaitForAsync();
            }
            catch (Exception) { }
        }

        public async void Shutdown()
        {
            try
            {
                // "reboot -p" powers the device off rather than restarting it.
                await Runtime.GetRuntime().Exec(new string[] { "su", "-c", "reboot -p" }).WaitForAsync();
            }
            catch (System.Exception)
            {

            }
        }

        /// <summary>
        /// pintPercent is a percentage of the maximum music-stream volume and is applied both to
        /// the stream and to the alert tone; errors in any step are swallowed, so a failure to
        /// speak is silent.
        /// </summary>
        public async void SpeakMessage(string pstrMessage, bool pbolAlertFirst, int pintPercent)
        {
            try
            {
                if (System.Diagnostics.Debugger.IsAttached)
                {
                    //assume developers setting very high volume...  in the office.
                    pintPercent = 5;
                }
                AudioManager audio = (AudioManager)(context.GetSystemService(Context.AudioService));
                // Integer math rounds down: with a maximum of 15 and pintPercent 60, 15 * 60 / 100
                // = 9. Under a debugger pintPercent is 5, and the same stream gets 15 * 5 / 100 =
                // 0.
                audio.SetStreamVolume(Android.Media.Stream.Music, audio.GetStreamMaxVolume(Android.Media.Stream.Music) * pintPercent / 100, 0);
                if (pbolAlertFirst)
                {
                    // ToneGenerator takes its volume on a 0 to 100 scale, so the same percentage
                    // is passed straight through.
                    ToneGenerator tone = new ToneGenerator(Android.Media.Stream.Music, pintPercent);
                    tone.StartTone(Tone.CdmaCallSignalIsdnNormal, 4000);
                    // The delay matches the 4000 ms tone length; releasing the generator earlier
                    // would cut the tone short, and speech only starts after it.
                    await Task.Delay(4000);
                    tone.Release();
                }

                // QueueMode.Flush drops any utterance still queued or playing, so the newest
                // message replaces the last one.
                textToSpeech.Speak(pstrMessage, QueueMode.Flush, null, null);
            }
            catch
            {

            }
        }

        /// <summary>
        /// Reads the package name from Android.App.Application.Context rather than from the static
        /// context field.
        /// </summary>
        private string PackageName
        {
            get { return Android.App.Application.Context.PackageName; }
        }

        /// <summary>
        /// Splits the installed VersionName on '.' and parses each piece, so "1.4.12" becomes {1,
        /// 4, 12}. A piece that is not a whole number makes int.Parse throw, which CompareVersions
        /// catches and reports as an error toast.
        /// </summary>
        private int[] AppVersionName
        {
            get
            {
                string strAppVersion = context.PackageManager.GetPackageInfo(context.PackageName, 0).VersionName;
                char chrAppVersionSplitter = '.';
                string[] arrAppVersion = strAppVersion.Split(chrAppVersionSplitter);
                List<int> intAppVersionListedOut = new List<int>();
                for (int i = 0; i < arrAppVersion.Length; i++)
                {
                    intAppVersionListedOut.Add(int.Parse(arrAppVersion[i]));
                }
                return intAppVersionListedOut.ToArray();
            }
        }
        /// <summary>
        /// Returns the installed VersionCode, or 0 when the package lookup throws.
        /// </summary>
        private int AppVersionCode
        {
            get
            {
                try
                {
                    PackageInfo info = context.PackageManager.GetPackageInfo(context.PackageName, 0);
                    return info.VersionCode;
                }
                catch (Exception)
                {
                    return 0;
                }
            }
        }
        /// <summary>
        /// The server's answer arrives through the DownloadStringCompleted handler wired up first,
        /// which parses it and may start the update; the awaited string itself is not used here.
        /// </summary>
        public async void CheckVersions()
        {
            try
            {
                WebClient webClient = new WebClient();
                webClient.DownloadStringCompleted += WebClient_DownloadStringCompleted;
                // The query names the release APK and passes the installed VersionName. A failed
                // request throws here, skips the two downloads below and falls into the catch.
                await webClient.DownloadStringTaskAsync(new Uri(EvmeBex.App.strBaseURL + "fileversionchecker.ashx?filename=evmebex.android.apk&currentversion=" + context.PackageManager.GetPackageInfo(context.PackageName, 0).VersionName));
                // These two run after the version request completes, whether or not an update was
                // found; each returns early when its file is already present.
                DownloadNewProNavApk();
                DownloadNewProNavPNF();
            }
            catch
            {
                // Only failures in building or sending the request land here; errors while parsing
                // or comparing are caught inside the completion handler and the compare methods.
                this.SendToast("EvmeBex CheckVersions error");
            }
        }
        /// <summary>
        /// Same flow as CheckVersions, but it names the beta APK on the server and routes the reply
        /// to the beta handler, so a newer version leads to DownloadNewApkBetaV2.
        /// </summary>
        public async void CheckVersionsBeta()
        {
            try
            {
                WebClient webClient = new WebClient();
                webClient.DownloadStringCompleted += WebClient_DownloadStringCompletedBeta;
                await webClient.DownloadStringTaskAsync(new Uri(EvmeBex.App.strBaseURL + "fileversionchecker.ashx?filename=evmebex.androidbeta.apk&currentversion=" + context.PackageManager.GetPackageInfo(context.PackageName, 0).VersionName));
                DownloadNewProNavApk();
                DownloadNewProNavPNF();
            }
            catch
            {
                this.SendToast("EvmeBex CheckVersionsBeta error");
            }
        }
        /// <summary>
        /// With no error, the server reply is split on '.' and parsed like AppVersionName, so
        /// "2.0.5" becomes {2, 0, 5}. int.Parse accepts surrounding whitespace, so a trailing
        /// newline does not break the last piece. When e.Error is set, the handler does nothing at
        /// all.
        /// </summary>
        private void WebClient_DownloadStringCompleted(object sender, DownloadStringCompletedEventArgs e)
        {
            try
            {
                if (e.Error == null)
                {
                    char chrAppVersionSplitter = '.';
                    string[] arrAppVersion = e.Result.Split(chrAppVersionSplitter);
                    List<int> intAppVersionListedOut = new List<int>();
                    for (int i = 0; i < arrAppVersion.Length; i++)
                    {
                        intAppVersionListedOut.Add(int.Parse(arrAppVersion[i]));
                    }
                    CompareVersions(intAppVersionListedOut.ToArray());
                }
            }
            catch
            {
                this.SendToast("EvmeBex WebClient_DownloadStringCompleted error");
            }
        }
        /// <summary>
        /// Beta twin of WebClient_DownloadStringCompleted; only the comparison method it calls
        /// differs.
        /// </summary>
        private void WebClient_DownloadStringCompletedBeta(object sender, DownloadStringCompletedEventArgs e)
        {
            try
            {
                if (e.Error == null)
                {
                    char chrAppVersionSplitter = '.';
                    string[] arrAppVersion = e.Result.Split(chrAppVersionSplitter);
                    List<int> intAppVersionListedOut = new List<int>();
                    for (int i = 0; i < arrAppVersion.Length; i++)
                    {
                        intAppVersionListedOut.Add(int.Parse(arrAppVersion[i]));
                    }
                    CompareVersionsBeta(intAppVersionListedOut.ToArray());
                }
            }
            catch
            {
                this.SendToast("EvmeBex WebClient_DownloadStringCompletedBeta error");
            }
        }
        /// <summary>
        /// Compares the installed and server versions piece by piece over the shorter length, and
        /// the first unequal piece decides.
        /// </summary>
        private void CompareVersions(int[] serverVersion)
        {
            try
            {
                int[] phoneVersion = AppVersionName;

                int length = Math.Min(phoneVersion.Length, serverVersion.Length);
                bool importantUpdate = false;
                // Example: installed {1, 4, 12} and server {1, 5, 0} match at index 0, then 4 < 5
                // at index 1 sets importantUpdate and breaks. Installed {1, 4} against server {1,
                // 4, 1} checks only two pieces, finds them equal and treats the app as current.
                for (int i = 0; i < length; i++)
                {
                    if (phoneVersion[i] > serverVersion[i])
                    {
                        importantUpdate = false;
                        break;
                    }
                    else if (phoneVersion[i] < serverVersion[i])
                    {
                        importantUpdate = true;
                        break;
                    }
                }

                // A newer server version is announced as a toast and as a progress message at 0
                // percent. DownloadNewApkV2 then downloads and installs on this thread before the
                // method returns.
                if (importantUpdate)
                {
                    this.SendToast("MSB app is going to update now");
                    EvmeBex.App.SendUpdateProgress("1", "App running on the Bot is outdated and is going to update now", 0);
                    DownloadNewApkV2();
                }
                else
                {
                    this.SendToast("MSB app is already the latest");
                    EvmeBex.App.ChatSendNotice("App running on the Bot is the latest");
                }
            }
            catch
            {
                this.SendToast("EvmeBex CompareVersions error");
            }
        }
        /// <summary>
        /// Same comparison as CompareVersions, but a newer server version goes to
        /// DownloadNewApkBetaV2.
        /// </summary>
        private void CompareVersionsBeta(int[] serverVersion)
        {
            try
            {
                int[] phoneVersion = AppVersionName;

                int length = Math.Min(phoneVersion.Length, serverVersion.Length);
                bool importantUpdate = false;
                for (int i = 0; i < length; i++)
                {
                    if (phoneVersion[i] > serverVersion[i])
                    {
                        importantUpdate = false;
                        break;
                    }
                    else if (phoneVersion[i] < serverVersion[i])
                    {
                        importantUpdate = true;
                        break;
                    }
                }
                if (importantUpdate)
                {
                    this.SendToast("MSB app is going to update now");
                    EvmeBex.App.SendUpdateProgress("1", "App running on the Bot is outdated and is going to update now", 0);
                    DownloadNewApkBetaV2();
                }
                else
                {
                    this.SendToast("MSB app is already the latest");
                    EvmeBex.App.ChatSendNotice("App running on the Bot is the latest");
                }
            }
            catch
            {
                this.SendToast("EvmeBex CompareVersions error");
            }
        }
        /// <summary>
        /// Event-based download: deletes any earlier copy, starts WebClient.DownloadFileAsync in
        /// the background and returns at once. The completion handler installs the file with pm and
        /// then calls RestartApp.
        /// </summary>
        public void DownloadNewApk()
        {
            try
            {
                // Declare variables
                string strAPKName = "EvmeBex.Android.apk";
                string strFilename1;
                // The file lands in the download folder of external storage under the APK's own
                // name, the same path DownloadNewApkV2 uses.
                strFilename1 = Android.OS.Environment.ExternalStorageDirectory + "/download/" + strAPKName;
                File objFile1 = new File(strFilename1);
                if (objFile1.Exists())
                {
                    this.SendToast("Deleting old APK update file and starting download...  Takes about 15 seconds.");
                    objFile1.Delete();
                }
                else
                {
                    this.SendToast("Starting download...  Takes about 15 seconds.");
                }
                System.Net.WebClient webClient = new System.Net.WebClient();
                webClient.DownloadProgressChanged += new System.Net.DownloadProgressChangedEventHandler((s, e) =>
                {
                    int intDownloadPercent = e.ProgressPercentage;
                    // Reports only at nonzero multiples of 20 that differ from the last report: 40
                    // after 20 is sent, a second 40 event is skipped, and 45 is never sent.
                    if (intDownloadPercent != 0 && intDownloadPercent % 20 == 0 && intDownloadPercent != intMostRecentUpdatePercentageAPK)
                    {
                        intMostRecentUpdatePercentageAPK = intDownloadPercent;
                        EvmeBex.App.SendUpdateProgress("1", "APK download at " + intMostRecentUpdatePercentageAPK.ToString() + "%", intMostRecentUpdatePercentageAPK);
                    }
                });

                // Runs when the transfer ends, including after a failure, and goes on to install
                // whenever a file exists at the target path.
                webClient.DownloadFileCompleted += new System.ComponentModel.AsyncCompletedEventHandler((s, e) =>
                {
                    try
                    {
                            File objFile = new File(strFilename1);
                        if (objFile.Exists())
                        {
                            this.SendToast("EvmeBex APK update file found and updating...");
                        }
                        else
                        {
                            this.SendToast("EvmeBex APK update file does NOT exist.  Update stopped.");
                            return;
                        }
                        try
                        {
                            // Below Android 9 (P), pm installs straight from external storage.
                            // From P on, the APK is first copied to /data/local/tmp, installed
                            // from there and the copy removed, all in one root shell. The -r flag
                            // replaces the installed app while keeping its data.
                            if (Build.VERSION.SdkInt < BuildVersionCodes.P)
                            {
                                // WaitFor blocks until the install shell exits, so the restart
                                // below only runs after pm finishes.
                                Runtime.GetRuntime().Exec(new string[] { "su", "-c", "pm install -r " + strFilename1 + ";" }).WaitFor();
                            }
                            else
                            {
                                Runtime.GetRuntime().Exec(new string[] { "su", "-c", "cp " + strFilename1 + " /data/local/tmp/;pm install -r /data/local/tmp/" + strAPKName + ";rm /data/local/tmp/" + strAPKName + ";" }).WaitFor();
                            }
                        }
                        catch (IOException e2)
                        {
                            e2.PrintStackTrace();
                            this.SendToast("EvmeBex APK file install error.  " + e2.Message);
                            return;
                        }
                        // Restarts through the root shell so the newly installed build is the one
                        // launched.
                        this.RestartApp();
                    }
                    catch (System.Exception ex3)
                    {
                        this.SendToast("EvmeBex APK file install error.  " + ex3.Message);
                    }
                });

                try
                {
                    System.Uri urlAPK = new System.Uri(EvmeBex.App.strBaseURL + strAPKName);
                    // DownloadFileAsync only starts the transfer, so this catch sees setup errors
                    // such as a bad URI; transfer errors reach the completion handler.
                    webClient.DownloadFileAsync(urlAPK, strFilename1);
                }
                catch
                {
                    this.SendToast("EvmeBex file download error2");
                    EvmeBex.App.ChatSendWarning("Error2 downloading update file");
                }
            }
            catch (System.Exception ex2)
            {
                this.SendToast("EvmeBex file download error.  " + ex2.Message);
                EvmeBex.App.ChatSendWarning("Error preparing update file download");
            }
        }
        /// <summary>
        /// Blocking, resumable download. Each pass opens a new request, resumes with a Range header
        /// from the bytes already on disk, appends what it reads and stops after about a fifth of
        /// the file, reporting progress between passes. It then installs with pm but, unlike
        /// DownloadNewApk, does not restart the app.
        /// </summary>
        public void DownloadNewApkV2()
        {
            try
            {
                string strAPKName = "EvmeBex.Android.apk";
                string strFilename1 = Android.OS.Environment.ExternalStorageDirectory + "/download/" + strAPKName;
                System.Uri urlAPK = new System.Uri(EvmeBex.App.strBaseURL + strAPKName);
                File objFile1 = new File(strFilename1);
                // The old file has to go because every pass opens the target in Append mode;
                // leftover bytes would otherwise stay at the front and the length check below
                // would fail.
                if (objFile1.Exists())
                {
                    this.SendToast("Deleting old APK update file and starting download...  Takes about 15 seconds.");
                    objFile1.Delete();
                }
                else
                {
                    this.SendToast("Starting download...  Takes about 15 seconds.");
                }
                // iPartialFileLength counts bytes on disk, iFileLength is the full size,
                // iSectionLength counts bytes in the current pass, and iReportingBoundary is how
                // many bytes one pass may read.
                long iPartialFileLength = 0;
                long iFileLength = 0;
                long iSectionLength = 0;
                long iReportingBoundary = 0;
                // Loops until the full size is known and reached; the check at the end of each
                // pass also stops it when a pass adds nothing.
                while (iFileLength == 0 || iPartialFileLength < iFileLength)
                {
                    long iPartialFileLengthBefore = iPartialFileLength;
                    try
                    {
                        HttpWebRequest req = (HttpWebRequest)WebRequest.Create(urlAPK);
                        if (iPartialFileLength > 0)
                        {
                            // Asks the server for bytes from iPartialFileLength onward, so the
                            // next pass continues where the last one stopped.
                            req.AddRange(iPartialFileLength);
                        }
                        // GetResponse throws on an HTTP error or network failure. The outer catch
                        // swallows it, the pass adds nothing, and the check below ends the loop.
                        WebResponse resp = req.GetResponse();
                        // The first, unranged response carries the full size. Later ranged
                        // responses report only the remaining bytes and are smaller, so keeping
                        // the largest value keeps the full size.
                        if (resp.ContentLength > iFileLength)
                        {
                            iFileLength = resp.ContentLength;
                        }

                        if (iReportingBoundary == 0)
                        {
                            // Set once, from the first response: for a 10,000,000 byte file each
                            // pass may read 2,000,000 bytes, which gives five or six passes.
                            iReportingBoundary = iFileLength / 5;
                        }

                        iSectionLength = 0;
                        try
                        {
                            using (System.IO.Stream rs = resp.GetResponseStream())
                            {
                                // Mono's response stream takes a read timeout; .NET's throws on one.
                                if (rs.CanTimeout)
                                {
                                    rs.ReadTimeout = 5000;
                                }
                                // Reads at most 4 KB at a time, so a pass overshoots its boundary
                                // by less than one buffer.
                                byte[] readBuffer = new byte[4 * 1024];
                                // Append mode adds this pass's bytes after those already written;
                                // the FileStream is closed at the end of each pass.
                                using (FileStream objFS = new FileStream(strFilename1, FileMode.Append))
                                {
                                    int bytesRead;
                                    double dblPercentage = 0;
                                    while ((bytesRead = rs.Read(readBuffer, 0, readBuffer.Length)) > 0)
                                    {
                                        iPartialFileLength += bytesRead;
                                        iSectionLength += bytesRead;
                                        objFS.Write(readBuffer, 0, bytesRead);
                                        // Example with 10,000,000 bytes and full 4096-byte reads:
                                        // the first pass stops after 489 reads at 2,002,944 bytes,
                                        // dblPercentage is 20.02944, and the report below sends
                                        // 20.
                                        dblPercentage = 100.0f * iPartialFileLength / iFileLength;
                                        // Leaving the loop here is what splits the download into
                                        // passes; the rest of the stream is dropped, and the next
                                        // request asks for it by range.
                                        if (iSectionLength >= iReportingBoundary)
                                        {
                                            break;
                                        }
                                    }
                                    // The cast truncates, so 20.02944 is stored and shown as 20;
                                    // dblPercentage stays 0 when a pass read nothing, which
                                    // suppresses the report.
                                    if (dblPercentage != 0 && dblPercentage != intMostRecentUpdatePercentageAPK)
                                    {
                                        intMostRecentUpdatePercentageAPK = (int)dblPercentage;
                                        EvmeBex.App.SendUpdateProgress("1", "APK download at " + intMostRecentUpdatePercentageAPK.ToString() + "%", intMostRecentUpdatePercentageAPK);
                                    }
                                }
                            }
                        }
                        catch
                        {
                        }
                    }
                    catch
                    {
                    }
                    // A pass that added nothing, or a server that gives no length, ends the download; it is reported below.
                    if (iFileLength == 0 || iPartialFileLength == iPartialFileLengthBefore)
                    {
                        break;
                    }
                }
                // Installs only when the bytes on disk equal the full size; a stalled transfer or
                // a missing length ends in the error branch instead.
                if (iFileLength == iPartialFileLength)
                {
                    try
                    {
                        File objFile = new File(strFilename1);
                        if (objFile.Exists())
                        {
                            this.SendToast("EvmeBex APK update file found and updating...");
                        }
                        else
                        {
                            this.SendToast("EvmeBex APK update file does NOT exist.  Update stopped.");
                            return;
                        }
                        try
                        {
                            // Same install command, split by Android version, as in
                            // DownloadNewApk, blocking until pm exits.
                            if (Build.VERSION.SdkInt < BuildVersionCodes.P)
                            {
                                Runtime.GetRuntime().Exec(new string[] { "su", "-c", "pm install -r " + strFilename1 + ";" }).WaitFor();
                            }
                            else
                            {
                                Runtime.GetRuntime().Exec(new string[] { "su", "-c", "cp " + strFilename1 + " /data/local/tmp/;pm install -r /data/local/tmp/" + strAPKName + ";rm /data/local/tmp/" + strAPKName + ";" }).WaitFor();
                            }
                        }
                        catch (IOException e2)
                        {
                            e2.PrintStackTrace();
                            this.SendToast("EvmeBex APK file install error.  " + e2.Message);
                        }
                    }
                    catch (System.Exception ex3)
                    {
                        this.SendToast("EvmeBex APK file install error.  " + ex3.Message);
                    }
                }
                else
                {
                    this.SendToast("EvmeBex file download error");
                    EvmeBex.App.ChatSendWarning("Error downloading beta update file");
                }
            }
            catch (System.Exception ex2)
            {
                this.SendToast("EvmeBex file download error.  " + ex2.Message);
                EvmeBex.App.ChatSendWarning("Error preparing update file download");
            }
        }
        /// <summary>
        /// Beta twin of DownloadNewApk: same event-based download, install and restart, with the
        /// beta APK name for both the URL and the local file.
        /// </summary>
        public void DownloadNewApkBeta()
        {
            try
            {
                // Declare variables

                string strAPKName = "EvmeBex.AndroidBeta.apk";
                string strFilename1;
                strFilename1 = Android.OS.Environment.ExternalStorageDirectory + "/download/" + strAPKName;
                File objFile1 = new File(strFilename1);
                if (objFile1.Exists())
                {
                    this.SendToast("Deleting old APK update file and starting download...  Takes about 15 seconds.");
                    objFile1.Delete();
                }
                else
                {
                    this.SendToast("Starting download...  Takes about 15 seconds.");
                }
                System.Net.WebClient webClient = new System.Net.WebClient();
                webClient.DownloadProgressChanged += new System.Net.DownloadProgressChangedEventHandler((s, e) =>
                {
                    int intDownloadPercent = e.ProgressPercentage;
                    if (intDownloadPercent != 0 && intDownloadPercent % 20 == 0 && intDownloadPercent != intMostRecentUpdatePercentageAPK)
                    {
                        intMostRecentUpdatePercentageAPK = intDownloadPercent;
                        EvmeBex.App.SendUpdateProgress("1", "APK download at " + intMostRecentUpdatePercentageAPK.ToString() + "%", intMostRecentUpdatePercentageAPK);
                    }
                });

                webClient.DownloadFileCompleted += new System.ComponentModel.AsyncCompletedEventHandler((s, e) =>
                {
                    try
                    {
                        File objFile = new File(strFilename1);
                        if (objFile.Exists())
                        {
                            this.SendToast("EvmeBex APK update file found and updating...");
                        }
                        else
                        {
                            this.SendToast("EvmeBex APK update file does NOT exist.  Update stopped.");
                            return;
                        }
                        try
                        {
                            if (Build.VERSION.SdkInt < BuildVersionCodes.P)
                            {
                                Runtime.GetRuntime().Exec(new string[] { "su", "-c", "pm install -r " + strFilename1 + ";" }).WaitFor();
                            }
                            else
                            {
                                Runtime.GetRuntime().Exec(new string[] { "su", "-c", "cp " + strFilename1 + " /data/local/tmp/;pm install -r /data/local/tmp/" + strAPKName + ";rm /data/local/tmp/" + strAPKName + ";" }).WaitFor();
                            }
                        }
                        catch (IOException e2)
                        {
                            e2.PrintStackTrace();
                            this.SendToast("EvmeBex APK file install error.  " + e2.Message);
                            return;
                        }
                        this.RestartApp();
                    }
                    catch (System.Exception ex3)
                    {
                        this.SendToast("EvmeBex APK file install error.  " + ex3.Message);
                    }
                });

                try
                {
                    System.Uri urlAPK = new System.Uri(EvmeBex.App.strBaseURL + strAPKName);
                    webClient.DownloadFileAsync(urlAPK, strFilename1);
                }
                catch
                {
                    EvmeBex.App.ChatSendWarning("Error2 downloading beta update file");
                }
            }
            catch (System.Exception ex2)
            {
                this.SendToast("EvmeBex file download error.  " + ex2.Message);
                EvmeBex.App.ChatSendWarning("Error preparing beta update file download");
            }
        }
        /// <summary>
        /// Beta twin of DownloadNewApkV2: same ranged passes and install, using the beta APK name
        /// for the URL, the local file and the /data/local/tmp copy.
        /// </summary>
        public void DownloadNewApkBetaV2()
        {
            try
            {
                string strAPKName = "EvmeBex.AndroidBeta.apk";
                string strFilename1 = Android.OS.Environment.ExternalStorageDirectory + "/download/" + strAPKName;
                System.Uri urlAPK = new System.Uri(EvmeBex.App.strBaseURL + strAPKName);
                File objFile1 = new File(strFilename1);
                if (objFile1.Exists())
                {
                    this.SendToast("Deleting old APK update file and starting download...  Takes about 15 seconds.");
                    objFile1.Delete();
                }
                else
                {
                    this.SendToast("Starting download...  Takes about 15 seconds.");
                }
                long iPartialFileLength = 0;
                long iFileLength = 0;
                long iSectionLength = 0;
                long iReportingBoundary = 0;
                while (iFileLength == 0 || iPartialFileLength < iFileLength)
                {
                    long iPartialFileLengthBefore = iPartialFileLength;
                    try
                    {
                        HttpWebRequest req = (HttpWebRequest)WebRequest.Create(urlAPK);
                        if (iPartialFileLength > 0)
                        {
                            req.AddRange(iPartialFileLength);
                        }
                        WebResponse resp = req.GetResponse();
                        if (resp.ContentLength > iFileLength)
                        {
                            iFileLength = resp.ContentLength;
                        }

                        if (iReportingBoundary == 0)
                        {
                            iReportingBoundary = iFileLength / 5;
                        }

                        iSectionLength = 0;
                        try
                        {
                            using (System.IO.Stream rs = resp.GetResponseStream())
                            {
                                // Mono's response stream takes a read timeout; .NET's throws on one.
                                if (rs.CanTimeout)
                                {
                                    rs.ReadTimeout = 5000;
                                }
                                byte[] readBuffer = new byte[4 * 1024];
                                using (FileStream objFS = new FileStream(strFilename1, FileMode.Append))
                                {
                                    int bytesRead;
                                    double dblPercentage = 0;
                                    while ((bytesRead = rs.Read(readBuffer, 0, readBuffer.Length)) > 0)
                                    {
                                        iPartialFileLength += bytesRead;
                                        iSectionLength += bytesRead;
                                        objFS.Write(readBuffer, 0, bytesRead);
                                        dblPercentage = 100.0f * iPartialFileLength / iFileLength;
                                        if (iSectionLength >= iReportingBoundary)
                                        {
                                            break;
                                        }
                                    }
                                    if (dblPercentage != 0 && dblPercentage != intMostRecentUpdatePercentageAPK)
                                    {
                                        intMostRecentUpdatePercentageAPK = (int)dblPercentage;
                                        EvmeBex.App.SendUpdateProgress("1", "APK download at " + intMostRecentUpdatePercentageAPK.ToString() + "%", intMostRecentUpdatePercentageAPK);
                                    }
                                }
                            }
                        }
                        catch
                        {
                        }
                    }
                    catch
                    {
                    }
                    // A pass that added nothing, or a server that gives no length, ends the download; it is reported below.
                    if (iFileLength == 0 || iPartialFileLength == iPartialFileLengthBefore)
                    {
                        break;
                    }
                }
                if (iFileLength == iPartialFileLength)
                {
                    try
                    {
                        File objFile = new File(strFilename1);
                        if (objFile.Exists())
                        {
                            this.SendToast("EvmeBex APK update file found and updating...");
                        }
                        else
                        {
                            this.SendToast("EvmeBex APK update file does NOT exist.  Update stopped.");
                            return;
                        }
                        try
                        {
                            if (Build.VERSION.SdkInt < BuildVersionCodes.P)
                            {
                                Runtime.GetRuntime().Exec(new string[] { "su", "-c", "pm install -r " + strFilename1 + ";" }).WaitFor();
                            }
                            else
                            {
                                Runtime.GetRuntime().Exec(new string[] { "su", "-c", "cp " + strFilename1 + " /data/local/tmp/;pm install -r /data/local/tmp/" + strAPKName + ";rm /data/local/tmp/" + strAPKName + ";" }).WaitFor();
                            }
                        }
                        catch (IOException e2)
                        {
                            e2.PrintStackTrace();
                            this.SendToast("EvmeBex APK file install error.  " + e2.Message);
                        }
                    }
                    catch (System.Exception ex3)
                    {
                        this.SendToast("EvmeBex APK file install error.  " + ex3.Message);
                    }
                }
                else
                {
                    this.SendToast("EvmeBex file download error");
                    EvmeBex.App.ChatSendWarning("Error downloading beta update file");
                }
            }
            catch (System.Exception ex2)
            {
                this.SendToast("EvmeBex file download error.  " + ex2.Message);
                EvmeBex.App.ChatSendWarning("Error preparing beta update file download");
            }
        }
        /// <summary>
        /// GetPackageInfo throws when the package is not installed, so reaching the return means it
        /// is present; any exception gives false.
        /// </summary>
        bool ApkInstalledOrNot(string pstrPackageName)
        {
            try
            {
                context.PackageManager.GetPackageInfo(pstrPackageName, 0);
                return true;
            }
            catch
            {

            }

            return false;
        }
        /// <summary>
        /// Downloads a second APK only when the local file is missing or its package is not
        /// installed. It never installs it, and a file already present is kept as it is.
        /// </summary>
        void DownloadNewProNavApk()
        {
            string strFilename1;
            File objFile1;
            string strAPKName;
            try
            {
                strAPKName = "ProNavLoaderWBTToggleandWiFi-0.0.10.apk";
                strFilename1 = Android.OS.Environment.ExternalStorageDirectory + "/download/" + strAPKName;
                objFile1 = new File(strFilename1);
                bool isFound = ApkInstalledOrNot("com.pronavmarine.pronavbetaapp");
                if (objFile1.Exists() && isFound)
                {
                    return;
                }
                System.Net.WebClient webClient = new System.Net.WebClient();
                // Only a failed transfer is reported, as a toast; a successful one needs no
                // further step here.
                webClient.DownloadFileCompleted += new System.ComponentModel.AsyncCompletedEventHandler((s, e) =>
                {
                    if (e.Error != null)
                    {
                            SendToast("ProNav file download error");
                        }
                });
                try
                {
                    System.Uri urlAPK = new System.Uri(EvmeBex.App.strBaseURL + strAPKName);
                    webClient.DownloadFileAsync(urlAPK, strFilename1);
                }
                catch
                {
                    this.SendToast("ProNav file download error2");
                }
            }
            catch (Exception)
            {

            }

        }
        /// <summary>
        /// Downloads the file named by the App class's PNF name setting into the same download
        /// folder, and skips the work when a file with that name is already there.
        /// </summary>
        void DownloadNewProNavPNF()
        {
            string strFilename1;
            File objFile1;
            string strPNFName;
            try
            {
                strPNFName = EvmeBex.App.strProNavPNFName;
                strFilename1 = Android.OS.Environment.ExternalStorageDirectory + "/download/" + strPNFName;
                objFile1 = new File(strFilename1);
                if (objFile1.Exists())
                {
                    return;
                }
                System.Net.WebClient webClient = new System.Net.WebClient();
                webClient.DownloadFileCompleted += new System.ComponentModel.AsyncCompletedEventHandler((s, e) =>
                {
                    if (e.Error != null)
                    {
                        this.SendToast("ProNav PNF file download error");
                        // Deleting on error matters because the existence check above would
                        // otherwise treat a file left by a failed transfer as done and never try
                        // again.
                        objFile1.Delete();
                    }
                });
                try
                {
                    System.Uri urlAPK = new System.Uri(EvmeBex.App.strBaseURL + strPNFName);
                    webClient.DownloadFileAsync(urlAPK, strFilename1);
                }
                catch
                {
                    this.SendToast("ProNav PNF file download error2");
                }
            }
            catch (Exception)
            {

            }
        }

        //Send toast
        public static void SendToastStatic(string pstrMessage, string pstrType = "LONG")
        {
            // Toasts must be shown on the UI thread, so the work is posted there and this method
            // returns at once. Any pstrType other than "SHORT", in any letter case, gives a long
            // toast; a null pstrType throws inside the try and shows nothing.
            Device.BeginInvokeOnMainThread(() =>
            {
                try
                {
                    if (pstrType.ToUpper() == "SHORT")
                    {
                        Toast.MakeText(context, pstrMessage, ToastLength.Short).Show();
                    }
                    else
                    {
                        Toast.MakeText(context, pstrMessage, ToastLength.Long).Show();
                    }
                }
                catch (Exception)
                {

                }
            });
        }

        public void SendToast(string pstrMessage, string pstrType = "LONG")
        {
            // Same behaviour as SendToastStatic; callers on background threads, such as the
            // download callbacks, can use it because the toast is posted to the main thread.
            Device.BeginInvokeOnMainThread(() =>
            {
                try
                {
                    if (pstrType.ToUpper() == "SHORT")
                    {
                        Toast.MakeText(context, pstrMessage, ToastLength.Short).Show();
                    }
                    else
                    {
                        Toast.MakeText(context, pstrMessage, ToastLength.Long).Show();
                    }
                }
                catch (Exception)
                {

                }
            });
        }

        /// <summary>
        /// Returns whether the active network reports connected. Until provisioning has ever
        /// succeeded, it also requires a real HTTP request to the base URL to succeed, which can
        /// block for up to 5 seconds.
        /// </summary>
        public bool IsPhoneReportingConnected()
        {
            bool bolReturn = false;
            try
            {
                Android.Net.ConnectivityManager cm = (Android.Net.ConnectivityManager)context.GetSystemService(Context.ConnectivityService);
                Android.Net.NetworkInfo activeNetwork = cm.ActiveNetworkInfo;
                bolReturn = (activeNetwork != null && activeNetwork.IsConnected);
                if (bolReturn && !EvmeBex.App.bolProvisioningSuccessfulEver)
                {
                    bolReturn = CheckForInternetConnection();
                }
            }
            catch (Exception)
            {

            }
            return bolReturn;
        }

        /// <summary>
        /// Blocks on the request. Any HTTP response counts as reachable because GetAsync does not
        /// throw on error status codes, while a timeout or network failure surfaces from Wait and
        /// returns false.
        /// </summary>
        bool CheckForInternetConnection()
        {
            try
            {
                using (System.Net.Http.HttpClient objHttpClient = new System.Net.Http.HttpClient { Timeout = TimeSpan.FromSeconds(5) })
                {
                    objHttpClient.GetAsync(EvmeBex.App.strBaseURL).Wait();
                    return true;
                }
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// True means only that the call did not throw; the bool returned by SetWifiEnabled is
        /// ignored, so true does not prove that Wi-Fi changed state.
        /// </summary>
        public bool SetWiFiStatus(bool bolMode)
        {
            bool bolReturn = false;
            try
            {
                var wifiManager = (WifiManager)Android.App.Application.Context.GetSystemService(Android.App.Application.WifiService);
                wifiManager.SetWifiEnabled(bolMode);
                bolReturn = true;
            }
            catch (Exception)
            {

            }
            return bolReturn;
        }

        /// <summary>
        /// Writes the requested mode under preferred_network_mode and its 1, 2 and 3 variants, then
        /// cycles airplane mode with the same broadcasts as AirplaneToggle. Finally it sets the
        /// flag that makes the next LookupManualNetworkSelection query the modem again.
        /// </summary>
        public async void SetNetworkPref(int NetworkMode)
        {
            try
            {
                /* https://android.googlesource.com/platform/frameworks/base/+/master/telephony/java/android/telephony/RadioAccessFamily.java#43
0) GSM                  "20495" works
1) IS95A or IS95B       "8194"
2) CDMA - EvDo rev. 0	"49155"
3) CDMA - EvDo rev. A	"73731"
4) CDMA - 1xRTT	        "16387"
5) EvDo rev. A only	    "64"
6) GSM/WCDMA	        "16581" works
7) CDMA + LTE, no EvDo	"90113"
8) GSM/WCDMA/CDMA - auto mode (according to PRL)	"49159"
9) LTE only	"4096"
10) LTE / WCDMA	"16384" works
11) Any basic mode (no CDMA for example)	"16407"
12) LTE + CDMA, no EvDo	"90131"
13) LTE/GSM/WCDMA	"20479"
14) LTE/GSM/UMTS/CDMA	"90135" instead use "143364" LTE/WCDMA2100 w/SRVCC
15) LTE/GSM/WCDMA/CDMA_EVDO	"90167"
16) LTE/GSM/UMTS/CDMA/TDSCDMA	"94231" changed to "90175" LTE/CDMA/EVDO/GSM/WCDMA
17) LTE/CDMA only	"122883"
18) LTE/GSM/UMTS/CDMA/TDSCDMA (no 1x)	"106687"
19) LTE only + 1x	"4099" changed to "131076" LTE/WCDMA2100 w/SRVCC
20) TDSCDMA only    "16"
21) TDSCDMA / GSM   "131090" works
22) LTE / TDSCDMA	"16400" works
23) TDSCDMA / WCDMA	"2097168" works
24) LTE / TDSCDMA / WCDMA	"131088"
25) LTE / TDSCDMA /GSM	"131090"
26) TDSCDMA / CDMA / EVDO / GSM / WCDMA	"3145920"
27) LTE / TDSCDMA / CDMA / EVDO / GSM / WCDMA	"3145936"
28) NR only	"12288"
29) Nr / LTE
30) NR / LTE / CDMA / EvDo / GSM / WCDMA	"213309159"
31) NR / LTE / GSM / WCDMA	"148572"
32) NR / LTE / CDMA, EvDo	"213303011"
33) NR / LTE / WCDMA	"148564"
34) NR / LTE / TDSCDMA	"144468"
35) NR / LTE / TDSCDMA / WCDMA	"2240020"
36) NR / LTE / TDSCDMA / GSM / WCDMA	"2238036"
37) NR / LTE / TDSCDMA / CDMA / EVDO / GSM / WCDMA	"5384196"
                 */
                string strNetworkCommand = $@"settings put global preferred_network_mode {NetworkMode};settings put global preferred_network_mode1 {NetworkMode};settings put global preferred_network_mode2 {NetworkMode};settings put global preferred_network_mode3 {NetworkMode};settings put global airplane_mode_on 1;am broadcast -a android.intent.action.AIRPLANE_MODE --ez state true;sleep 5;settings put global airplane_mode_on 0;am broadcast -a android.intent.action.AIRPLANE_MODE --ez state false";
                // The shell writes all four settings before cycling airplane mode, and the await
                // waits for the whole sequence, including the 5 second sleep.
                await Runtime.GetRuntime().Exec(new string[] { "su", "-c", strNetworkCommand }).WaitForAsync();
                // Set only after the shell exits; if anything throws first, the flag keeps its old
                // value.
                EvmeBex.App.bolTriggerNetworkSelectionLookup = true;
            }
            catch (Exception)
            { }
        }
        /// <summary>
        /// Builds an AT+COPS operator-selection command, writes it to the modem device named by the
        /// App class, and presses Enter with key event 66. NetworkMode chooses the branch, and
        /// NetworkOperator, when not "0", is the operator to select.
        /// </summary>
        public async void SetNetworkPref(string NetworkMode, string NetworkOperator)
        {
            try
            {
                // Only digit strings, including the empty string, pass; anything else returns
                // before any text is placed into the root shell command.
                if (!Regex.IsMatch(NetworkMode ?? "", "^[0-9]*$") || !Regex.IsMatch(NetworkOperator ?? "", "^[0-9]*$"))
                {
                    return;
                }
                string strNetworkCommand = "";
                // In the 3GPP AT command set, "+COPS=0" asks for automatic operator selection.
                if (NetworkMode == "0")
                {
                    strNetworkCommand = "echo \"AT+COPS=0\r\" > " + EvmeBex.App.strModemName + " & input keyevent 66";
                }
                else if (NetworkOperator == "0" && NetworkMode != "0")
                {
                    // With operator "0" and mode "7", the text written is AT+COPS=0,0,0,7 followed
                    // by a carriage return.
                    strNetworkCommand = $"echo \"AT+COPS=0,0,0,{NetworkMode}\r\" > " + EvmeBex.App.strModemName + " & input keyevent 66";
                }
                else if (NetworkOperator != "0")
                {
                    // With operator "12345" and mode "7", the text is AT+COPS=1,2,"12345",7:
                    // manual selection with the operator in numeric form and 7 as the last field.
                    // An empty NetworkOperator also lands in this branch unless NetworkMode is
                    // "0".
                    strNetworkCommand = $"echo \"AT+COPS=1,2,\\\"{NetworkOperator}\\\",{NetworkMode}\r\" > " + EvmeBex.App.strModemName + " & input keyevent 66";
                }
                // The single & runs the echo in the background and the key event right after it,
                // in the same root shell.
                await Runtime.GetRuntime().Exec(new string[] { "su", "-c", strNetworkCommand }).WaitForAsync();
                EvmeBex.App.bolTriggerNetworkSelectionLookup = true;
            }
            catch (Exception)
            { }
        }
        /// <summary>
        /// Returns a short code for the modem's operator-selection mode: " M" when a reply shows
        /// manual mode, " A" for automatic, " U" when neither appears, " U2" when the process
        /// output cannot be read, and " U3" on an exception. Other phone models get "".
        /// </summary>
        public string LookupManualNetworkSelection()
        {
            try
            {
                string strPhoneModel = Android.OS.Build.Model;
                // Models outside the three named here return "" without touching the modem.
                if (strPhoneModel.ToUpper() != "PIXEL 3" &&
                    strPhoneModel.ToUpper() != "PIXEL 2" &&
                        strPhoneModel.ToUpper() != "NEXUS 5X")
                {
                    return "";
                }
                if (!EvmeBex.App.bolTriggerNetworkSelectionLookup)
                {
                    // Without a pending trigger, the last cached result is returned, which is ""
                    // until the first query.
                    return this.strManualNetworkSelection;
                }
                // The flag is cleared before querying, so a failed or slow query is not repeated
                // on every call until SetNetworkPref sets it again.
                EvmeBex.App.bolTriggerNetworkSelectionLookup = false;
                // One root shell reads the modem device in the background while sending "AT+COPS?"
                // twice, with key events in between, so the replies appear in the process output.
                Java.Lang.Process objProcess = Java.Lang.Runtime.GetRuntime().Exec(new string[] { "su", "-c", "cat " + EvmeBex.App.strModemName + " & sleep .3 & input keyevent --longpress 113 & input keyevent --longpress 54 & input keyevent --longpress 54;sleep .1;echo \"AT+COPS?\r\" > " + EvmeBex.App.strModemName + " & input keyevent 66;sleep .1;echo \"AT+COPS?\r\" > " + EvmeBex.App.strModemName + " & input keyevent 66;" });
                // Blocks until the shell exits before reading its standard output.
                objProcess.WaitFor();
                if (objProcess.InputStream != null && objProcess.InputStream.CanRead)
                {
                    using (StreamReader objStreamReader = new StreamReader(objProcess.InputStream))
                    {
                        string strOutput = objStreamReader.ReadToEnd();
                        // "+COPS: 1" is checked first, so when the two replies differ, a manual
                        // reply wins.
                        if (strOutput.Contains("+COPS: 1"))
                        {
                            this.strManualNetworkSelection = " M";
                        }
                        else if (strOutput.Contains("+COPS: 0"))
                        {
                            this.strManualNetworkSelection = " A";
                        }
                        else
                        {
                            this.strManualNetworkSelection = " U";
                        }
                    }
                }
                else
                {
                    this.strManualNetworkSelection = " U2";
                }
            }
            catch
            {
                this.strManualNetworkSelection = " U3";
            }
            return this.strManualNetworkSelection;
        }

        /// <summary>
        /// DefaultAdapter comes from the static import of BluetoothAdapter. True means Enable or
        /// Disable was called without throwing; their own return values are ignored.
        /// </summary>
        public bool SetBluetoothStatus(bool bolMode)
        {
            bool bolReturn = false;
            try
            {
                if (bolMode)
                {
                    DefaultAdapter.Enable();
                    bolReturn = true;
                }
                if (!bolMode)
                {
                    DefaultAdapter.Disable();
                    bolReturn = true;
                }
            }
            catch (Exception)
            {
            }
            return bolReturn;
        }

        /// <summary>
        /// Restarts the Bluetooth adapter based on the state Plugin.BLE reports. On is turned off,
        /// given 4 seconds, then turned on; Off is turned on after the same wait. Any other state,
        /// such as turning on or unavailable, does nothing yet still returns true.
        /// </summary>
        public async Task<bool> ToggleBluetoothStatus()
        {
            try
            {
                IBluetoothLE ble = CrossBluetoothLE.Current;
                if (ble.State == BluetoothState.On)
                {
                    DefaultAdapter.Disable();
                    // Disable only starts the change and returns, so the wait gives the adapter
                    // time to finish turning off before Enable is called.
                    await Task.Delay(4000);
                    DefaultAdapter.Enable();
                }
                else if(ble.State == BluetoothState.Off)
                {
                    await Task.Delay(4000);
                    DefaultAdapter.Enable();
                }
                return true;
            }
            catch
            {
                return false;
            }
        }
    }
}
