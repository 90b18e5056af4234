/*
 * Reads the phone's battery charge, charging state and power source for the IBattery interface.
 * Each property registers a null receiver for the sticky battery-changed broadcast, which returns
 * the last broadcast intent, so every read is current. Status and PowerSource also store the
 * battery temperature in EvmeBex.App.dblBotPhoneBatteryTemp as a side effect of being read.
 */
using Android.App;
using Android.Content;
using Android.OS;

namespace DependencyServiceInjection.Droid
{
	public class BatteryImplementation : IBattery
	{
		public BatteryImplementation ()
		{
		}

		#region IBattery Implementation

		public int RemainingChargePercent
		{
			get
			{
				try
				{
					using (var filter = new IntentFilter(Intent.ActionBatteryChanged))
					using (var battery = Application.Context.RegisterReceiver(null, filter))
					{
						var level = battery.GetIntExtra(BatteryManager.ExtraLevel, -1);
						var scale = battery.GetIntExtra(BatteryManager.ExtraScale, -1);

						// The result is level over scale, rounded down: level 7 on a scale of 15
						// gives 46.67, returned as 46.
						return (int)System.Math.Floor(level * 100D / scale);
					}
				}
				catch
				{
					throw;
				}
			}
		}

		public BatteryStatus Status
		{
			get
			{
				try
				{
					using (var filter = new IntentFilter(Intent.ActionBatteryChanged))
					using (var battery = Application.Context.RegisterReceiver(null, filter))
					{
						var status = battery.GetIntExtra(BatteryManager.ExtraStatus, -1);
						// Android reports this extra in tenths of a degree Celsius, so 285 is
						// stored as 28.5, and a missing extra (-1) is stored as -0.1.
						EvmeBex.App.dblBotPhoneBatteryTemp = battery.GetIntExtra(BatteryManager.ExtraTemperature, -1) / 10.0;

						int chargePlug = battery.GetIntExtra(BatteryManager.ExtraPlugged, -1);
						
						// How are we charging?
						bool usbCharge = chargePlug == (int)BatteryPlugged.Usb;
						bool acCharge = chargePlug == (int)BatteryPlugged.Ac;
						bool wireless = false;

						#pragma warning disable RECS0022 // in case earlier Android API's we wish to support don't have this constant

						wireless = chargePlug == (int)BatteryPlugged.Wireless;

						#pragma warning restore RECS0022

						// Being plugged in takes precedence over the reported status, so a full
						// battery still on its charger reads as Charging rather than Full.
						if(usbCharge || acCharge || wireless)
						{
							return BatteryStatus.Charging;
						}
						else
						{
							// The status extra is only mapped when nothing is plugged in. A
							// missing extra (-1) or any other value falls to Unknown.
							switch (status)
							{
								case (int)Android.OS.BatteryStatus.Charging:    // Tell them it is charging
									return BatteryStatus.Charging;

								case (int)Android.OS.BatteryStatus.Discharging: // Map the remaining values to matching values
									return BatteryStatus.Discharging;

								case (int)Android.OS.BatteryStatus.Full:
									return BatteryStatus.Full;

								case (int)Android.OS.BatteryStatus.NotCharging:
									return BatteryStatus.NotCharging;

								default:
									// If it's none of these call it unknown
									return BatteryStatus.Unknown;
							}
						}
					}
				}
				catch
				{
					throw;
				}
			}
		}

		public PowerSource PowerSource
		{
			get
			{
				try
				{
					using (var filter = new IntentFilter(Intent.ActionBatteryChanged))
					using (var battery = Application.Context.RegisterReceiver(null, filter))
					{
						EvmeBex.App.dblBotPhoneBatteryTemp = battery.GetIntExtra(BatteryManager.ExtraTemperature, -1) / 10.0;

						// A missing plug extra reads -1 and matches no plug type, so it reports
						// Battery.
						var chargePlug = battery.GetIntExtra(BatteryManager.ExtraPlugged, -1);

						// How are we charging?
						bool usbCharge = chargePlug == (int)BatteryPlugged.Usb;
						bool acCharge = chargePlug == (int)BatteryPlugged.Ac;
						bool wireless = false;

						#pragma warning disable RECS0022 // in case earlier Android API's we wish to support don't have this constant

						wireless = chargePlug == (int)BatteryPlugged.Wireless;

						#pragma warning restore RECS0022

						if (!usbCharge && !acCharge && !wireless)
						{
							return PowerSource.Battery;
						}

						if (usbCharge)
						{
							return PowerSource.Usb;
						}

						if (acCharge)
						{
							return PowerSource.Ac;
						}

						if (wireless)
						{
							return PowerSource.Wireless;
						}

						return PowerSource.Other;
					}
				}
				catch
				{
					throw;
				}
			}
		}
		#endregion
	}
}
