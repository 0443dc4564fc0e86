/*
 * A menu page of secondary actions. It binds to itself so the XAML can read PageTitle. Every
 * navigation handler replaces Application.Current.MainPage instead of pushing onto a navigation
 * stack, so going back means building a fresh MainPage. External links open through the Essentials
 * Launcher, and any failure is swallowed. The diagnostics handler runs database maintenance and
 * then network diagnostics, each in its own try block.
 */
using Plugin.InAppBilling;
using Rg.Plugins.Popup.Extensions;
using System;
using System.Linq;
using TuneItYourself.Services;
using Xamarin.Essentials;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace TuneItYourself.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class MoreOptionsForm : ContentPage
    {
        /// <summary>
        /// Title text read by the XAML through the self binding set in the constructor.
        /// </summary>
        public string PageTitle { get; set; } = "Other Options";

        public MoreOptionsForm()
        {
            InitializeComponent();
            // Binding to itself lets the XAML bind directly to this page's own properties, such as
            // PageTitle.
            this.BindingContext = this;

            // DependencyService gives null when no platform implementation is registered, and the
            // version label then keeps its XAML text; a null version becomes an empty label.
            var dependency = DependencyService.Get<Interfaces.IAppVersionAndBuild>();
            if (dependency != null)
            {
                lblVersion.Text = dependency.GetDisplayVersion() ?? "";
            }

            // In demo mode the subscription button and the cloud section are hidden, and nothing
            // in this page shows them again.
            if (App.DemoMode)
            {
                btnSubscription.IsVisible = false;
            }

            if (App.DemoMode)
            {
                layoutRSCloud.IsVisible = false;
            }
        }

        /// <summary>
        /// Hardware back goes through the same handler as the on-screen button, and returning true
        /// marks the press as handled so the default back action does not run.
        /// </summary>
        protected override bool OnBackButtonPressed()
        {
            Back_Clicked(this, new EventArgs());
            return true; // suppress default
        }

        private void Back_Clicked(object sender, EventArgs e)
        {
            // Replacing MainPage drops this page, so each navigation creates a new page instance
            // and keeps no history.
            Xamarin.Forms.Application.Current.MainPage = new MainPage();
        }

        private void Settings_Clicked(object sender, EventArgs e)
        {
            Xamarin.Forms.Application.Current.MainPage = new SettingsForm();
        }

        private void Subscription_Clicked(object sender, EventArgs e)
        {
            Xamarin.Forms.Application.Current.MainPage = new SubscriptionInfoForm();
        }

        private void TOS_Clicked(object sender, EventArgs e)
        {
            // WebViewForm picks its content from the TargetPage value passed in.
            Xamarin.Forms.Application.Current.MainPage = new WebViewForm(WebViewForm.TargetPage.TermsOfService);
        }

        private void PrivacyPolicy_Clicked(object sender, EventArgs e)
        {
            Xamarin.Forms.Application.Current.MainPage = new WebViewForm(WebViewForm.TargetPage.PrivacyPolicy);
        }

        private void SetupGuide_Clicked(object sender, EventArgs e)
        {
            Xamarin.Forms.Application.Current.MainPage = new WebViewForm(WebViewForm.TargetPage.SetupGuide);
        }

        private void UserGuide_Clicked(object sender, EventArgs e)
        {
            Xamarin.Forms.Application.Current.MainPage = new WebViewForm(WebViewForm.TargetPage.UserGuide);
        }

        private void RSCloudLogin_Clicked(object sender, EventArgs e)
        {
            Xamarin.Forms.Application.Current.MainPage = new LoginPage();
        }

        private async void btnRSCloudWebsite_Clicked(object sender, EventArgs e)
        {
            try
            {
                await Launcher.OpenAsync(new System.Uri("https://rscloud.melnetia.net/"));
            }
            catch (Exception)
            {
                // Could not open, the device is possibly offline
            }
        }

        private async void FacebookPage_Clicked(object sender, EventArgs e)
        {
            try
            {
                // TryOpenAsync gives false when no app handles the fb scheme, and a throw is
                // swallowed too; in both cases control falls through to the browser link below.
                var supported = await Launcher.TryOpenAsync(new System.Uri(@"fb://page/115297959872366"));
                if (supported) return;
            }
            catch (Exception) { }

            try
            {
                await Launcher.OpenAsync(new System.Uri("https://www.facebook.com/TuneItYourself/"));
            }
            catch (Exception) { }

        }

        private async void MelneTia_Clicked(object sender, EventArgs e)
        {
            try
            {
                await Launcher.OpenAsync(new System.Uri("https://www.melnetia.net"));
            }
            catch (Exception)
            {
                // Could not open, the device is possibly offline
            }
        }

        private async void DiagsAndMaintenance_Clicked(object sender, EventArgs e)
        {
            // RUN MAINTENANCE
            try
            {
                // This alert is awaited before the storage service starts its maintenance run.
                await PopupManager.ShowAlert(this, "Database Maintenance", "Database Maintenance is ready to commence. Results will be shown upon completion.", "Ok");
                var ts = new TuneStorageService();
                var maint_results = await ts.RunMaintenance();
                // Each maintenance result line is shown on its own line, joined with CRLF.
                await PopupManager.ShowAlert(this, "Database Maintenance", string.Join("\r\n", maint_results), "Ok");
            }
            catch (Exception ex)
            {
                await PopupManager.ShowAlert(this, "Database Maintenance Exception", ex.Message, "Ok");
            }

            // A separate try block lets the network diagnostics still run when maintenance throws.
            try
            {
                var ipDiagnostics = Helpers.NetworkHelper.GetIPAddressDiagnosticsString();
                // A null or empty diagnostics string skips the popup entirely.
                if (!string.IsNullOrEmpty(ipDiagnostics)) await PopupManager.ShowAlert(this, "Network Diagnostics", ipDiagnostics, "Ok");

            }
            catch (Exception ex)
            {
                await PopupManager.ShowAlert(this, "Network Diagnostics Exception", ex.Message, "Ok");
            }
        }
    }
}
