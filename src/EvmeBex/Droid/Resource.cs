#pragma warning disable 1591

namespace EvmeBex.Droid {
	
	
	/// <summary>
	/// Aapt-generated file for generating R reference IDs for Android
	/// </summary>
	[System.CodeDom.Compiler.GeneratedCodeAttribute("Xamarin.Android.Build.Tasks", "13.2.2.120")]
	public partial class Resource {

		static Resource() {
			Android.Runtime.ResourceIdManager.UpdateIdValues();
		}
	}
}
#pragma warning restore 1591
