#pragma warning disable 1591

namespace TuneItYourself.Droid {
	
	
	public partial class Resource {
		
		public class Xml {
			
			/// <summary>File: image_share_filepaths.xml</summary>
			public const int image_share_filepaths = 2131886080;
			
			/// <summary>File: standalone_badge.xml</summary>
			public const int standalone_badge = 2131886081;
			
			/// <summary>File: standalone_badge_gravity_bottom_end.xml</summary>
			public const int standalone_badge_gravity_bottom_end = 2131886082;
			
			/// <summary>File: standalone_badge_gravity_bottom_start.xml</summary>
			public const int standalone_badge_gravity_bottom_start = 2131886083;
			
			/// <summary>File: standalone_badge_gravity_top_start.xml</summary>
			public const int standalone_badge_gravity_top_start = 2131886084;
			
			/// <summary>File: standalone_badge_offset.xml</summary>
			public const int standalone_badge_offset = 2131886085;
			
			/// <summary>File: xamarin_essentials_fileprovider_file_paths.xml</summary>
			public const int xamarin_essentials_fileprovider_file_paths = 2131886086;
			
			static Xml() {
				global::Android.Runtime.ResourceIdManager.UpdateIdValues();
			}
			
			private Xml() {
			}
		}
		
		public partial class Styleable {
			
			private Styleable() {
			}
		}
	}
}
#pragma warning restore 1591
