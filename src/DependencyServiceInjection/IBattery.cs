/*
 * Read-only battery contract, which MainActivity binds to BatteryImplementation: the remaining
 * charge as a percent, plus the charging status and power source as the enums declared here.
 */
namespace DependencyServiceInjection
{
    public enum BatteryStatus
    {
        Charging,
        Discharging,
        Full,
        NotCharging,
        Unknown
    }

    public enum PowerSource
    {
        Battery,
        Ac,
        Usb,
        Wireless,
        Other
    }

    public interface IBattery
    {
        int RemainingChargePercent { get; }
        BatteryStatus Status { get; }
        PowerSource PowerSource { get; }
    }
}
