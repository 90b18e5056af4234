/*
 * Contract for actions on the phone itself, reached through DependencyService and bound to
 * SendNativeCommandImplementation by MainActivity. It covers rebooting, restarting or killing the
 * app, toggling radios and network settings, speaking or toasting messages, checking versions and
 * downloading new APKs in plain and beta variants, and scanning for Bluetooth devices or starting
 * the Bluetooth GPS. App.OnStart calls StartBluetoothGPS with a token from its own
 * CancellationTokenSource.
 */
using System.Threading;
using System.Threading.Tasks;

namespace DependencyServiceInjection
{
    public interface ISendNativeCommand
    {
        void Reboot();
        void RestartApp();
        void AutoTimeToggle();
        void AirplaneToggle();
        void MobileDataToggle();
        void KillApp();
        void Shutdown();
        void SpeakMessage(string pstrMessage, bool pbolAlertFirst, int pintPercent);
        void CheckVersions();
        void CheckVersionsBeta();
        void DownloadNewApk();
        void DownloadNewApkV2();
        void DownloadNewApkBeta();
        void DownloadNewApkBetaV2();
        void SendToast(string pstrMessage, string pstrType = "LONG");
        bool IsPhoneReportingConnected();
        bool SetWiFiStatus(bool bolMode);
        void SetNetworkPref(int NetworkMode);
        void SetNetworkPref(string NetworkMode, string NetworkOperator);
        string LookupManualNetworkSelection();
        bool SetBluetoothStatus(bool bolMode);
        Task<bool> ToggleBluetoothStatus();
        Task<bool> DoScan(string pstrDeviceType, string pstrGUID, CancellationToken pobjCancellationToken);
        void StartBluetoothGPS(CancellationToken pobjCancellationToken);
    }
}
