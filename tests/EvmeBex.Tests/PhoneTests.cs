/*
 * Phone tests on the shared AppFixture. They cover how MainActivity wired the app, what IBattery
 * derives from the battery extras the tests write into Phone.Battery, and the exact root, audio
 * and toast lines that commands write to Phone.Log. Each battery read resolves IBattery after the
 * extras are set, so values come from the current extras.
 */
using System.Linq;
using Android;
using DependencyServiceInjection;
using DependencyServiceInjection.Droid;
using Xamarin.Forms;
using Xunit;

namespace EvmeBex.Tests
{
    [Collection("App")]
    public class PhoneTests
    {
        readonly AppFixture objFixture;

        public PhoneTests(AppFixture pobjFixture)
        {
            objFixture = pobjFixture;
        }

        /// <summary>
        /// Writes the status and plugged extras, then returns the registered IBattery so its
        /// properties are read from these values.
        /// </summary>
        static IBattery Battery(int pintStatus, int pintPlugged)
        {
            Phone.Battery[Android.OS.BatteryManager.ExtraStatus] = pintStatus;
            Phone.Battery[Android.OS.BatteryManager.ExtraPlugged] = pintPlugged;
            return DependencyService.Get<IBattery>();
        }

        [Fact]
        public void MainActivityStartsTheAppWithChatConnected()
        {
            Assert.IsType<SendNativeCommandImplementation>(AppFixture.Command);
            Assert.IsType<BatteryImplementation>(DependencyService.Get<IBattery>());
            StartupPage objPage = Assert.IsType<StartupPage>(Application.Current.MainPage);
            // The GPS box is the page's whole content, which is what LightGPS reads.
            Assert.Same(objPage.boxViewGPS, objPage.Content);
            // Index 0 searches all chat since the fixture started, because the OnStart status was
            // sent while MainActivity launched.
            Assert.True(objFixture.Heard("SendStatus OnStart | True", 0));
            Assert.True(App.bolSignalrRConnected);
        }

        [Fact]
        public void ChargePercentIsLevelOverScaleRoundedDown()
        {
            // Level 2 on scale 3 is 66.67%, and the expected 66 shows the fraction is dropped, not
            // rounded.
            Phone.Battery[Android.OS.BatteryManager.ExtraLevel] = 2;
            Phone.Battery[Android.OS.BatteryManager.ExtraScale] = 3;
            Assert.Equal(66, DependencyService.Get<IBattery>().RemainingChargePercent);
        }

        [Fact]
        public void StatusPrefersAPluggedSourceAndStoresTheTemperature()
        {
            // The temperature extra 312 is expected in App as 31.2, i.e. tenths of a degree,
            // stored while Status is read.
            Phone.Battery[Android.OS.BatteryManager.ExtraTemperature] = 312;
            // A Full status on wireless power still reads Charging, because a plugged source
            // outranks the status extra.
            Assert.Equal(BatteryStatus.Charging, Battery((int)Android.OS.BatteryStatus.Full, (int)Android.OS.BatteryPlugged.Wireless).Status);
            Assert.Equal(31.2, App.dblBotPhoneBatteryTemp);
            // With plugged 0, each Android status maps to the BatteryStatus of the same name.
            Assert.Equal(BatteryStatus.Full, Battery((int)Android.OS.BatteryStatus.Full, 0).Status);
            Assert.Equal(BatteryStatus.Charging, Battery((int)Android.OS.BatteryStatus.Charging, 0).Status);
            Assert.Equal(BatteryStatus.Discharging, Battery((int)Android.OS.BatteryStatus.Discharging, 0).Status);
            Assert.Equal(BatteryStatus.NotCharging, Battery((int)Android.OS.BatteryStatus.NotCharging, 0).Status);
            Assert.Equal(BatteryStatus.Unknown, Battery((int)Android.OS.BatteryStatus.Unknown, 0).Status);
        }

        [Theory]
        [InlineData(Android.OS.BatteryPlugged.Usb, PowerSource.Usb)]
        [InlineData(Android.OS.BatteryPlugged.Ac, PowerSource.Ac)]
        [InlineData(Android.OS.BatteryPlugged.Wireless, PowerSource.Wireless)]
        [InlineData((Android.OS.BatteryPlugged)0, PowerSource.Battery)]
        public void PowerSourceFollowsThePlug(Android.OS.BatteryPlugged penumPlugged, PowerSource penumExpected)
        {
            Assert.Equal(penumExpected, Battery((int)Android.OS.BatteryStatus.Charging, (int)penumPlugged).PowerSource);
        }

        [Fact]
        public void RootCommandsReachThePhone()
        {
            // Each command is expected to write exactly one su line; the log slice from here holds
            // all seven.
            int intFrom = Phone.Log.Length;
            AppFixture.Command.Reboot();
            AppFixture.Command.Shutdown();
            AppFixture.Command.RestartApp();
            AppFixture.Command.KillApp();
            AppFixture.Command.AutoTimeToggle();
            AppFixture.Command.AirplaneToggle();
            AppFixture.Command.MobileDataToggle();
            string[] arrLog = Phone.Log[intFrom..];
            Assert.Contains("exec: su -c reboot", arrLog);
            Assert.Contains("exec: su -c reboot -p", arrLog);
            // RestartApp force-stops the package, waits 3 seconds, then starts MainActivity again.
            Assert.Contains("exec: su -c am force-stop EvmeBex.Android;sleep 3;am start -n EvmeBex.Android/evmeBex.Droid.MainActivity", arrLog);
            Assert.Contains("exec: su -c am force-stop EvmeBex.Android", arrLog);
            Assert.Contains("exec: su -c settings put global auto_time 0;sleep 5;settings put global auto_time 1", arrLog);
            Assert.Contains("exec: su -c settings put global airplane_mode_on 1;am broadcast -a android.intent.action.AIRPLANE_MODE --ez state true;sleep 5;settings put global airplane_mode_on 0;am broadcast -a android.intent.action.AIRPLANE_MODE --ez state false", arrLog);
            Assert.Contains("exec: su -c svc data disable;sleep 5;svc data enable", arrLog);
        }

        /// <summary>
        /// Keeps only the volume, tone and speech lines, in log order, so other log lines don't
        /// affect the sequence checks.
        /// </summary>
        static string[] Audio(int pintFrom) => Phone.Log[pintFrom..].Where(l => l.StartsWith("volume") || l.StartsWith("tone") || l.StartsWith("speak")).ToArray();

        [Fact]
        public void SpeakMessageSetsVolumeAndSoundsTheToneOnlyWhenAsked()
        {
            int intFrom = Phone.Log.Length;
            AppFixture.Command.SpeakMessage("Battery low", false, 40);
            // Level 40 gives music volume 6; with no tone, speech follows at once.
            Assert.Equal(new[] { "volume Music 6", "speak: Battery low" }, Audio(intFrom));
            intFrom = Phone.Log.Length;
            AppFixture.Command.SpeakMessage("Obstacle ahead", true, 60);
            // Waits for the speech line, since with the tone it may not be logged yet when
            // SpeakMessage returns.
            Assert.True(AppFixture.Logged("speak: Obstacle ahead", intFrom, 10));
            // Level 60 gives volume 9, and the 4000 ms tone at level 60 is logged between the
            // volume and the speech.
            Assert.Equal(new[] { "volume Music 9", "tone CdmaCallSignalIsdnNormal 4000 ms at 60", "speak: Obstacle ahead" }, Audio(intFrom));
        }

        [Fact]
        public void SendToastShowsTheMessage()
        {
            int intFrom = Phone.Log.Length;
            AppFixture.Command.SendToast("Hello bot", "SHORT");
            Assert.Contains("toast: Hello bot", Phone.Log[intFrom..]);
        }
    }
}
