/*
 * Shows one of a fixed set of web documents, choosing its title and address from the requested
 * page kind when the form is built. While a page loads, the navigation handlers hide the web view
 * and show a spinner, then swap back once loading ends. These handlers are attached only while the
 * form is on screen. Both the Back button and the hardware back key replace the app's main page
 * with a form that depends on the document kind, rather than popping a navigation stack.
 */
using System;

using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using Xamarin.Essentials;

namespace TuneItYourself.Views
{
	/// <summary>
	/// Solution documentation for support and user information
	/// </summary>
	[XamlCompilation(XamlCompilationOptions.Compile)]
	public partial class WebViewForm : ContentPage {
		#region Enumeratons
		/// <summary>
		/// The chosen value decides both the content loaded and the form Back leads to.
		/// </summary>
		public enum TargetPage {
			PrivacyPolicy,
			TermsOfService,
			SetupGuide,
			UserGuide,
			RSCloudForgotPassword,
			RSCloudRegister,
			CancelSubscription
		}
		#endregion

		#region Class Variables
		/// <summary>
		/// Read by Back_Clicked; the constructor always overwrites this default.
		/// </summary>
		private TargetPage _doc = TargetPage.UserGuide;
		#endregion

		#region Properties
		public string PageTitle { get; set; } = "Document";
		#endregion

		#region Constructors
		public WebViewForm(TargetPage doc) {
			// Must run before LoadWebContent, which sets the source of the webView control created
			// here.
			InitializeComponent();
			BindingContext = this;
			_doc = doc;
			LoadWebContent(doc);
		}
		#endregion

		#region Methods
		protected override void OnAppearing() {
			base.OnAppearing();

			// Removed again in OnDisappearing, so a page that reappears does not end up with the
			// handlers attached twice.
			webView.Navigating += WebView_Navigating;
			webView.Navigated += WebView_Navigated;
		}

		protected override void OnDisappearing() {
			webView.Navigating -= WebView_Navigating;
			webView.Navigated -= WebView_Navigated;

			base.OnDisappearing();
		}
		/// <summary>
		/// override the default behavior of the Back button to call Back_Clicked() and bypass calling base.OnBackButtonPressed()
		/// </summary>
		protected override bool OnBackButtonPressed() {
			Back_Clicked(this, EventArgs.Empty);
			// Returning true marks the press as handled, so the platform performs no back
			// navigation of its own.
			return (true);
		}

		private void WebView_Navigating(object sender, WebNavigatingEventArgs e) {
			// Hide the web view and show the spinner
			Device.BeginInvokeOnMainThread(() => {
				webView.IsVisible = false;
				activityIndicator.IsVisible = true;
			});
		}

		private void WebView_Navigated(object sender, WebNavigatedEventArgs e) {
			Device.BeginInvokeOnMainThread(() => {
				webView.IsVisible = true;
				activityIndicator.IsVisible = false;
			});
		}
		/// <summary>
		/// Load content into the web view based on the requested page
		/// </summary>
		private void LoadWebContent(TargetPage doc) {
			switch (doc) {
				case TargetPage.PrivacyPolicy:
					PageTitle = "Privacy Policy";
					webView.Source = "https://www.tuningdocs.example/privacy-policy";
					break;
				case TargetPage.TermsOfService:
					PageTitle = "Terms of Service";
					webView.Source = "https://www.tuningdocs.example/tos";
					break;
				case TargetPage.SetupGuide:
					PageTitle = "Setup Guide";
					webView.Source = "https://www.tuningdocs.example/tune-it-yourself-app-setup-guide";
					break;
				case TargetPage.UserGuide:
					PageTitle = "User Guide";
					webView.Source = "https://www.tuningdocs.example/tune-it-yourself-app-user-guide";
					break;
				case TargetPage.RSCloudForgotPassword:
					PageTitle = "Forgot Password";
					webView.Source = "https://accounts.tuningdocs.example/Account/ForgotPassword";
					break;
				case TargetPage.RSCloudRegister:
					PageTitle = "Create a new RSCloud Account";
					webView.Source = "https://accounts.tuningdocs.example/Account/Register";
					break;
				case TargetPage.CancelSubscription:
					PageTitle = "How to Cancel Subscription";
					// On any platform other than Android and iOS no source is set, so nothing
					// loads.
					if (DeviceInfo.Platform == DevicePlatform.Android) {
						webView.Source = "https://support.google.com/googleplay/answer/7018481?co=GENIE.Platform%3DAndroid&oco=1";
					} else if (DeviceInfo.Platform == DevicePlatform.iOS) {
						webView.Source = "https://support.apple.com/en-au/HT202039";
					}
				break;
			}
			// PageTitle raises no change notice itself, so the title binding is told here, after
			// every case has set it.
			OnPropertyChanged("PageTitle");
		}

		public void Back_Clicked(object sender, EventArgs e) {
			// Account pages lead back to login, the cancellation help leads to subscription info,
			// and every other document leads to the more-options form.
			if (_doc == TargetPage.RSCloudRegister || _doc == TargetPage.RSCloudForgotPassword) {
				Application.Current.MainPage = new LoginPage();
			} else if (_doc == TargetPage.CancelSubscription) {
				Application.Current.MainPage = new SubscriptionInfoForm();
			} else {
				Application.Current.MainPage = new MoreOptionsForm();
			}
		}
		#endregion
	}
}
