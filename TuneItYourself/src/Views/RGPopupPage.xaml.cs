/*
 * Shows a popup with a header, message and up to two colored buttons. OK sets Result true and
 * Cancel or the back button sets it false; each closes the popup through PopupNavigation and then
 * sets Completed. OnDisappearing also sets Completed, so any close ends it.
 */
using Rg.Plugins.Popup.Services;
using System;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace TuneItYourself.Views
{
	[XamlCompilation(XamlCompilationOptions.Compile)]
	public partial class RGPopupPage : Rg.Plugins.Popup.Pages.PopupPage
	{
		#region Properties

		public bool bDontShowAgain { get; set; }

		public bool Result { get; set; }
		public bool Completed { get; private set; }

		#endregion

		/// <summary>
		/// Empty texts and no OK label, so the OK button is hidden; the don't-show option is shown
		/// and the width is left to the layout.
		/// </summary>
		public RGPopupPage() : this("", "", null, true, 0, Color.SteelBlue)
		{
		}

		/// <summary>
		/// Null cancel text keeps the cancel button's existing label.
		/// </summary>
		public RGPopupPage(string header, string message, string buttonText, bool bHasDontShowOption, int width, Color btnColor):
			this(header, message, null, buttonText, bHasDontShowOption, width, btnColor )
		{
		}

		public RGPopupPage(string header, string message, string buttonOkText, string buttonCancelText, bool bHasDontShowOption, int width, Color btnColor)
		{
			InitializeComponent();
			this.BindingContext = this;

			// Zero or negative width keeps the layout's own width.
			if (width > 0)
			{
				this.layoutPopup.WidthRequest = width;
			}

			this.lblHeader.Text = header ?? "";
			this.lblBody.Text = message ?? "";

			if (!string.IsNullOrEmpty(buttonOkText))
			{
				this.btnOk.Text = buttonOkText;
			}

			if (!string.IsNullOrEmpty(buttonCancelText))
			{
				this.btnCancel.Text = buttonCancelText;
			}

			// OK appears only with non-empty text; cancel visibility is untouched.
			this.btnOk.IsVisible = !string.IsNullOrEmpty(buttonOkText);

			this.btnOk.BackgroundColor = btnColor;
			this.btnCancel.BackgroundColor = btnColor;

			this.gridDontShowAgain.IsVisible = bHasDontShowOption;
		}

		protected override void OnDisappearing()
		{
			base.OnDisappearing();

			this.Completed = true;
		}


		protected override bool OnBackButtonPressed()
		{
			// Back acts as cancel; returning true suppresses default back handling.
			this.btnCancel_Clicked(this, EventArgs.Empty);

			return true;
		}

		private async void btnCancel_Clicked(object sender, EventArgs e)
		{
			this.Result = false;

			await PopupNavigation.Instance.PopAsync(false);
			// Set after the pop completes, though OnDisappearing may have set it first.
			this.Completed = true;
		}

		private async void btnOk_Clicked(object sender, EventArgs e)
		{
			this.Result = true;

			await PopupNavigation.Instance.PopAsync(false);

			this.Completed = true;
		}
	}
}
