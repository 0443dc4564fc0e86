/*
 * Shows a popup with a header, an optional message and one row of buttons per label supplied. The
 * tapped button's text becomes Result, while cancel or the hardware back button leave it null;
 * each path pops the popup without animation and sets Completed.
 */
using System;
using System.Collections.Generic;
using Rg.Plugins.Popup.Pages;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace TuneItYourself.Views
{
	[XamlCompilation(XamlCompilationOptions.Compile)]
	public partial class RGActionPage : PopupPage
	{
		/// <summary>
		/// Holds the tapped button's label, or null after cancel or back.
		/// </summary>
		public string Result { get; set; }
		public bool Completed { get; private set; }

		public RGActionPage()
			: this("", "", null, 0)
		{}

		List<Button> _actionButtons = new List<Button>();

		public RGActionPage(string header, string message, List<string> buttons, int width)
		{
			InitializeComponent();
			this.BindingContext = this;

			if (width > 0)
				layoutPopup.WidthRequest = width;

			lblHeader.Text = header ?? "";
			lblBody.Text = message ?? "";
			// Hides the message label when there is no message text.
			lblBody.IsVisible = !string.IsNullOrEmpty(message);
			AddButtons(buttons);
		}

		protected override void OnDisappearing()
		{
			base.OnDisappearing();
			if (_actionButtons != null)
			{
				foreach (var b in _actionButtons)
				{
					b.Clicked -= Btn_Clicked;
				}
			}
			Completed = true;
		}

		protected override bool OnBackButtonPressed()
		{
			btnCancel_Clicked(this, EventArgs.Empty);
			// Returning true stops the default back navigation, and the popup closes through the
			// cancel path instead.
			return true;
		}

		public void AddButtons(List<string> buttons)
		{
			if (buttons == null)
				return;

			for (var i = 0; i < buttons.Count; ++i)
			{
				// Rows beyond those already in the grid copy the first row's height, so each
				// button gets its own row.
				if (i >= gridActions.RowDefinitions.Count)
					gridActions.RowDefinitions.Add(new RowDefinition() { Height = gridActions.RowDefinitions[0].Height });

				var btn = new Button()
					{
					Text = buttons[i],
					HorizontalOptions = buttonTemplate.HorizontalOptions,
					VerticalOptions = buttonTemplate.VerticalOptions,
					BackgroundColor = buttonTemplate.BackgroundColor,
					TextColor = buttonTemplate.TextColor,
					FontSize = buttonTemplate.FontSize,
					FontAttributes = buttonTemplate.FontAttributes
					};
				btn.Clicked += Btn_Clicked;
				_actionButtons.Add(btn);
				gridActions.Children.Add(btn, 0, i);
			}
		}

		private async void Btn_Clicked(object sender, EventArgs e)
		{
			if (!(sender is Button))
				return;

			// The label is the result, so two buttons with the same text give the same Result.
			Result = (sender as Button).Text;
			await Rg.Plugins.Popup.Services.PopupNavigation.Instance.PopAsync(false);
			Completed = true;
		}

		private async void btnCancel_Clicked(object sender, EventArgs e)
		{
			Result = null;
			await Rg.Plugins.Popup.Services.PopupNavigation.Instance.PopAsync(false);
			Completed = true;
		}
	}
}
