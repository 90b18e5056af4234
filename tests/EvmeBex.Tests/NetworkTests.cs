/*
 * Network tests for the native command service on the shared AppFixture. They set phone flags, App
 * fields or the device model, call one command, and check its return value or the root command
 * lines it writes to Phone.Log. Any App field or model they change is put back at the end.
 */
using System.Linq;
using Android;
using Xunit;

namespace EvmeBex.Tests
{
    [Collection("App")]
    public class NetworkTests
    {
        readonly AppFixture objFixture;

        public NetworkTests(AppFixture pobjFixture)
        {
            objFixture = pobjFixture;
        }

        [Fact]
        public void PhoneReportsConnectedWithANetworkAndBeforeProvisioningOnlyWhenTheServerAnswers()
        {
            // Without a network the phone reports disconnected, whatever the server state.
            Phone.NetworkConnected = false;
            Assert.False(AppFixture.Command.IsPhoneReportingConnected());
            Phone.NetworkConnected = true;
            Assert.True(AppFixture.Command.IsPhoneReportingConnected());
            // Before provisioning has ever succeeded, a network alone isn't enough: the server
            // must answer, and at a closed URL it does not.
            App.strBaseURL = AppFixture.ClosedURL();
            Assert.False(AppFixture.Command.IsPhoneReportingConnected());
            // Once provisioning has succeeded at least once, connected is reported even though the
            // server still doesn't answer.
            App.bolProvisioningSuccessfulEver = true;
            Assert.True(AppFixture.Command.IsPhoneReportingConnected());
            // Both fields are restored because the fixture and its app are shared with later
            // tests.
            App.bolProvisioningSuccessfulEver = false;
            App.strBaseURL = objFixture.strURL;
        }

        [Fact]
        public void SetWiFiStatusSwitchesWiFi()
        {
            int intFrom = Phone.Log.Length;
            Assert.True(AppFixture.Command.SetWiFiStatus(false));
            Assert.Contains("wifi off", Phone.Log[intFrom..]);
        }

        [Fact]
        public void SetNetworkPrefSetsEveryModeSettingAndTriggersALookup()
        {
            // Cleared first, so the true value checked afterwards must come from SetNetworkPref.
            App.bolTriggerNetworkSelectionLookup = false;
            int intFrom = Phone.Log.Length;
            AppFixture.Command.SetNetworkPref(9);
            // Mode 9 is written to the four preferred_network_mode settings in one su command, and
            // airplane mode is switched on after them.
            Assert.Contains(Phone.Log[intFrom..], l => l.StartsWith("exec: su -c settings put global preferred_network_mode 9;settings put global preferred_network_mode1 9;settings put global preferred_network_mode2 9;settings put global preferred_network_mode3 9;settings put global airplane_mode_on 1;"));
            Assert.True(App.bolTriggerNetworkSelectionLookup);
        }

        [Fact]
        public void OperatorSelectionGoesToTheModemAndIsLookedUp()
        {
            int intFrom = Phone.Log.Length;
            AppFixture.Command.SetNetworkPref("7", "310260");
            // The operator code and then the network type are placed into the line echoed to
            // /dev/smd11, followed by an Enter key event.
            Assert.Contains("exec: su -c echo \"AT+COPS=1,2,\\\"310260\\\",7\r\" > /dev/smd11 & input keyevent 66", Phone.Log[intFrom..]);
            // " M" follows a manual operator selection; the same answer is expected again on the
            // second lookup.
            Assert.Equal(" M", AppFixture.Command.LookupManualNetworkSelection());
            // Checks from here on cover the repeated lookup and the non-numeric type "7;reboot":
            // neither may write an exec line.
            intFrom = Phone.Log.Length;
            Assert.Equal(" M", AppFixture.Command.LookupManualNetworkSelection());
            AppFixture.Command.SetNetworkPref("7;reboot", "0");
            Assert.DoesNotContain(Phone.Log[intFrom..], l => l.StartsWith("exec:"));
            AppFixture.Command.SetNetworkPref("0", "0");
            // After the selection "0", "0", the lookup returns " A".
            Assert.Equal(" A", AppFixture.Command.LookupManualNetworkSelection());
            Android.OS.Build.Model = "Pixel 4";
            // On a "Pixel 4" model the lookup returns an empty string; the model is then set back
            // to "Pixel 3" for the other tests.
            Assert.Equal("", AppFixture.Command.LookupManualNetworkSelection());
            Android.OS.Build.Model = "Pixel 3";
        }
    }
}
