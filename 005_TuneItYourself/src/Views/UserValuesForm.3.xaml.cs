using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace TuneItYourself.Views {
	/// <summary>
	/// View all user options info for the currently selected session, displays lists to view and create user options
	/// </summary>
	[XamlCompilation(XamlCompilationOptions.Compile)]
	public partial class UserValuesForm : ContentPage {
		#region Class Variables
		#endregion

		#region Properties
		#endregion

		#region Constructors
		#endregion

		#region Methods
		#endregion
	}
}
