/*
 * Android entry activity. On creation it hands itself to SendNativeCommandImplementation as
 * context, registers the command and battery implementations, initialises Forms, then loads App.
 * Registration must come before LoadApplication, because App.OnStart resolves ISendNativeCommand.
 */
using Android.App;
using Android.OS;
using DependencyServiceInjection;
using DependencyServiceInjection.Droid;
using Xamarin.Forms;
using Xamarin.Forms.Platform.Android;

namespace EvmeBex.Droid
{
    [Activity(Name = "evmeBex.Droid.MainActivity", MainLauncher = true)]
    public class MainActivity : FormsAppCompatActivity
    {
        protected override void OnCreate(Bundle savedInstanceState)
        {
            base.OnCreate(savedInstanceState);
            SendNativeCommandImplementation.context = this;
            DependencyService.Register<ISendNativeCommand, SendNativeCommandImplementation>();
            DependencyService.Register<IBattery, BatteryImplementation>();
            Forms.Init(this, savedInstanceState);
            LoadApplication(new App());
        }
    }
}
