#pragma warning disable 1591

namespace OpenSplash.Player.Android {
	
	
	/// <summary>
	///  AAPT generated file with resource ids
	/// </summary>
	[global::System.CodeDom.Compiler.GeneratedCodeAttribute("Xamarin.Android.Build.Tasks", "1.0.0.0")]
	public partial class Resource {
		static Resource() {
			global::Android.Runtime.ResourceIdManager.UpdateIdValues();
		}
		
		public static void UpdateIdValues() {
		}

		public partial class Attribute {
			
			static Attribute() {
				global::Android.Runtime.ResourceIdManager.UpdateIdValues();
			}
			
			private Attribute() {
			}
		}
		
		public partial class Drawable {
			
			// aapt resource value: 0x7f020000
			public const int ic_launcher = 2130837504;
			
			// aapt resource value: 0x7f020001
			public const int Icon = 2130837505;
			
			// aapt resource value: 0x7f020002
			public const int SplashLoading = 2130837506;
			
			static Drawable() {
				global::Android.Runtime.ResourceIdManager.UpdateIdValues();
			}
			
			private Drawable() {
			}
		}
		
		public partial class Id {
			
			// aapt resource value: 0x7f060007
			public const int background = 2131099655;
			
			// aapt resource value: 0x7f060004
			public const int logenable = 2131099652;
			
			// aapt resource value: 0x7f060005
			public const int logip = 2131099653;
			
			// aapt resource value: 0x7f060003
			public const int logonscreenenable = 2131099651;
			
			// aapt resource value: 0x7f060006
			public const int logport = 2131099654;
			
			// aapt resource value: 0x7f060002
			public const int matrixurl = 2131099650;
			
			// aapt resource value: 0x7f060008
			public const int progress = 2131099656;
			
			// aapt resource value: 0x7f060001
			public const int restartnotice = 2131099649;
			
			// aapt resource value: 0x7f060000
			public const int timerConfigurationDialog = 2131099648;
			
			static Id() {
				global::Android.Runtime.ResourceIdManager.UpdateIdValues();
			}
			
			private Id() {
			}
		}
		
		public partial class Layout {
			
			// aapt resource value: 0x7f030000
			public const int LogSettingsLayout = 2130903040;
			
			// aapt resource value: 0x7f030001
			public const int SplashScreenLayout = 2130903041;
			
			static Layout() {
				global::Android.Runtime.ResourceIdManager.UpdateIdValues();
			}
			
			private Layout() {
			}
		}
		
		public partial class Raw {
			
			// aapt resource value: 0x7f040000
			public const int preferences = 2130968576;
			
			static Raw() {
				global::Android.Runtime.ResourceIdManager.UpdateIdValues();
			}
			
			private Raw() {
			}
		}
		
		public partial class String {
			
			// aapt resource value: 0x7f050000
			public const int options_menu_settings = 2131034112;
			
			static String() {
				global::Android.Runtime.ResourceIdManager.UpdateIdValues();
			}
			
			private String() {
			}
		}
	}
}
#pragma warning restore 1591
