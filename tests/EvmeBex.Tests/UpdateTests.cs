/*
 * Update tests on the shared AppFixture. Each test writes files, and optionally a .version file,
 * into the server folder and calls one update command. It then waits for the install command line
 * in the phone log, for byte-identical copies in the download folder, and for progress messages or
 * toasts. Tests that point App.strBaseURL at a closed port set it back to the fixture's URL.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Android;
using Xunit;

namespace EvmeBex.Tests
{
    [Collection("App")]
    public class UpdateTests
    {
        readonly AppFixture objFixture;

        public UpdateTests(AppFixture pobjFixture)
        {
            objFixture = pobjFixture;
        }

        void ServerFile(string pstrName, int pintLength, string pstrVersion = null)
        {
            byte[] arrData = new byte[pintLength];
            // Seeding Random with the length makes the content fixed for a given length, so reruns
            // serve the same bytes.
            new Random(pintLength).NextBytes(arrData);
            File.WriteAllBytes(Path.Combine(objFixture.strServerFolder, pstrName), arrData);
            if (pstrVersion != null)
            {
                // The version file is what the server's version-check endpoint returns, trimmed,
                // for this file name.
                File.WriteAllText(Path.Combine(objFixture.strServerFolder, pstrName + ".version"), pstrVersion);
            }
        }

        string Download(string pstrName) => Path.Combine(objFixture.strDownloadFolder, pstrName);

        /// <summary>
        /// Waits until the downloaded file exists and matches the server copy byte for byte, so a
        /// partial download doesn't pass.
        /// </summary>
        bool Downloaded(string pstrName) => AppFixture.WaitFor(() =>
            File.Exists(Download(pstrName)) && File.ReadAllBytes(Download(pstrName)).SequenceEqual(File.ReadAllBytes(Path.Combine(objFixture.strServerFolder, pstrName))));

        /// <summary>
        /// Expected install line: copy the APK to /data/local/tmp, install it with -r, then delete
        /// the copy.
        /// </summary>
        static string Install(string pstrFile, string pstrAPKName) =>
            "exec: su -c cp " + pstrFile + " /data/local/tmp/;pm install -r /data/local/tmp/" + pstrAPKName + ";rm /data/local/tmp/" + pstrAPKName + ";";

        [Fact]
        public void CheckVersionsInstallsANewerReleaseAndFetchesTheProNavFiles()
        {
            ServerFile("EvmeBex.Android.apk", 50000, "1.0.11");
            ServerFile("ProNavLoaderWBTToggleandWiFi-0.0.10.apk", 3000);
            ServerFile("ProNav.pnf", 2000);
            // Deleted first, so their presence afterwards proves CheckVersions fetched them again.
            File.Delete(Download("ProNavLoaderWBTToggleandWiFi-0.0.10.apk"));
            File.Delete(Download("ProNav.pnf"));
            int intLog = Phone.Log.Length, intChat = objFixture.ChatCount;
            AppFixture.Command.CheckVersions();
            Assert.True(AppFixture.Logged(Install(Download("EvmeBex.Android.apk"), "EvmeBex.Android.apk"), intLog));
            Assert.True(Downloaded("EvmeBex.Android.apk"));
            // Progress uses ID 1 and text starting "APK download at "; the rest of the text isn't
            // checked.
            Assert.True(objFixture.Heard("SendUpdateProgress 1 | APK download at ", intChat));
            Assert.True(Downloaded("ProNavLoaderWBTToggleandWiFi-0.0.10.apk"));
            Assert.True(Downloaded("ProNav.pnf"));
        }

        [Fact]
        public void CheckVersionsBetaInstallsANewerBeta()
        {
            ServerFile("EvmeBex.AndroidBeta.apk", 30000, "1.1.0");
            int intLog = Phone.Log.Length;
            AppFixture.Command.CheckVersionsBeta();
            Assert.True(AppFixture.Logged(Install(Download("EvmeBex.AndroidBeta.apk"), "EvmeBex.AndroidBeta.apk"), intLog));
            Assert.True(Downloaded("EvmeBex.AndroidBeta.apk"));
        }

        [Fact]
        public void CheckVersionsComparesNumbersAndReportsAnUnreachableServer()
        {
            // Compared as text, "1.0.9" would sort after "1.0.11", yet the test expects the app to
            // call itself the latest here.
            ServerFile("EvmeBex.Android.apk", 1000, "1.0.9");
            int intLog = Phone.Log.Length, intChat = objFixture.ChatCount;
            AppFixture.Command.CheckVersions();
            Assert.True(objFixture.Heard("SendNotice App running on the Bot is the latest", intChat));
            Assert.True(AppFixture.Logged("toast: MSB app is already the latest", intLog));
            // A closed URL makes the version request fail, which is reported by a toast.
            App.strBaseURL = AppFixture.ClosedURL();
            AppFixture.Command.CheckVersions();
            Assert.True(AppFixture.Logged("toast: EvmeBex CheckVersions error", intLog));
            App.strBaseURL = objFixture.strURL;
        }

        [Fact]
        public void DownloadsV2StopWhenTheServerIsUnreachable()
        {
            int intLog = Phone.Log.Length;
            App.strBaseURL = AppFixture.ClosedURL();
            // Task.Run with a 30-second Wait turns a hang into a false result instead of a stuck
            // test.
            bool bolRelease = Task.Run(AppFixture.Command.DownloadNewApkV2).Wait(TimeSpan.FromSeconds(30));
            bool bolBeta = Task.Run(AppFixture.Command.DownloadNewApkBetaV2).Wait(TimeSpan.FromSeconds(30));
            // Restored before the asserts, so a failing assert can't leave the closed URL for
            // later tests.
            App.strBaseURL = objFixture.strURL;
            Assert.True(bolRelease && bolBeta);
            Assert.True(AppFixture.Logged("toast: EvmeBex APK update file does NOT exist.  Update stopped.", intLog));
        }

        [Fact]
        public void DownloadNewApkAndBetaInstallAndRestartTheApp()
        {
            ServerFile("EvmeBex.Android.apk", 20000);
            ServerFile("EvmeBex.AndroidBeta.apk", 20000);
            int intLog = Phone.Log.Length;
            // On SDK level OMr1 the APK is installed straight from the download path; level P is
            // set back after the call.
            Android.OS.Build.VERSION.SdkInt = Android.OS.BuildVersionCodes.OMr1;
            AppFixture.Command.DownloadNewApk();
            Assert.True(AppFixture.Logged("exec: su -c pm install -r " + Download("EvmeBex.Android.apk") + ";", intLog));
            Android.OS.Build.VERSION.SdkInt = Android.OS.BuildVersionCodes.P;
            Assert.True(Downloaded("EvmeBex.Android.apk"));
            Assert.True(AppFixture.Logged("exec: su -c am force-stop EvmeBex.Android;sleep 3;am start", intLog));
            intLog = Phone.Log.Length;
            AppFixture.Command.DownloadNewApkBeta();
            // On level P the beta goes through the copy-to-/data/local/tmp form, and both
            // downloads end with an app restart.
            Assert.True(AppFixture.Logged(Install(Download("EvmeBex.AndroidBeta.apk"), "EvmeBex.AndroidBeta.apk"), intLog));
            Assert.True(Downloaded("EvmeBex.AndroidBeta.apk"));
            Assert.True(AppFixture.Logged("exec: su -c am force-stop EvmeBex.Android;sleep 3;am start", intLog));
        }
    }
}
