/*
 * Shows the user's current licenses on a page that is its own binding context. Each time the page
 * appears, a background task restores all purchases through LicensingHelper. On the main thread it
 * then picks the newest purchase for each of three product ids, turns each into a LicenseInfo and
 * raises change notifications so the bound views refresh. Back and cancel actions swap the
 * application's root page instead of popping navigation.
 */
using Plugin.InAppBilling;
using System;
using System.Linq;
using System.Threading.Tasks;
using TuneItYourself.Helpers;
using TuneItYourself.Interfaces;
using TuneItYourself.Models;
using TuneItYourself.Services;
using Xamarin.Essentials;
using Xamarin.Forms;

namespace TuneItYourself.Views
{
    public partial class SubscriptionInfoForm : ContentPage
    {
        /// <summary>
        /// These flags have no setters, so LoadSubscriptionInfo raises their change notifications
        /// itself after setting the license properties.
        /// </summary>
        public bool HasLicenseMonthly
        {
            get => LicenseMonthly != null;
        }

        public bool HasLicenseYearly
        {
            get => LicenseYearly != null;
        }

        public bool HasLicenseBetaTesters
        {
            get => LicenseBetaTesters != null;
        }

        /// <summary>
        /// Null until a matching purchase is found; a later load with no match keeps the earlier
        /// value.
        /// </summary>
        public LicenseInfo LicenseMonthly { get; set; }
        public LicenseInfo LicenseYearly { get; set; }
        public LicenseInfo LicenseBetaTesters { get; set; }

        public bool IsIOSOrAndroid
        {
            get => DeviceInfo.Platform == DevicePlatform.Android || DeviceInfo.Platform == DevicePlatform.iOS;
        }

        public string PageTitle { get; set; } = "Subscription Information";

        public SubscriptionInfoForm()
        {
            InitializeComponent();

            // Binding to itself lets the XAML reference this page's properties directly.
            this.BindingContext = this;

            var VersionAndBuild = DependencyService.Get<IAppVersionAndBuild>();
            if (VersionAndBuild != null)
            {
                // A null display version leaves the label empty rather than null.
                this.lblVersion.Text = VersionAndBuild.GetDisplayVersion() ?? "";
            }
        }

        protected override bool OnBackButtonPressed()
        {
            // Returning true consumes the hardware back press, so the default pop does not run and
            // the root page is replaced instead.
            Back_Clicked(this, EventArgs.Empty);
            return true;
        }


        protected override void OnAppearing()
        {
            base.OnAppearing();

            // The load is not awaited, so appearing is not blocked and the loading indicators stay
            // until the main-thread callback hides them; every appearance starts a new load.
            Task.Run(async () =>
            {
                await LoadSubscriptionInfo();
            });
        }

        async Task LoadSubscriptionInfo()
        {
            try
            {
                LicensingHelper helper = new LicensingHelper(this);
                var existing = await helper.RestoreAllPurchases();

                string licenseInfo = "";

                Device.BeginInvokeOnMainThread(() =>
                {
                    // Product ids are compared case-insensitively and the newest transaction wins,
                    // e.g. of two monthly purchases the later one is shown.
                    var monthly = existing.Where(e => e.ProductId.ToLower() == helper._prodID_Subscription_Monthly.ToLower()).OrderByDescending(e => e.TransactionDateUtc).FirstOrDefault();
                    if (monthly != null)
                    {
                        LicenseMonthly = helper.GetLicenseInfo(monthly, "Monthly Subscription");
                    }

                    var yearly = existing.Where(e => e.ProductId.ToLower() == helper._prodID_Subscription_Yearly.ToLower()).OrderByDescending(e => e.TransactionDateUtc).FirstOrDefault();
                    if (yearly != null)
                    {
                        LicenseYearly = helper.GetLicenseInfo(yearly, "Yearly Subscription");

                    }

                    var betatesters = existing.Where(e => e.ProductId.ToLower() == helper._prodID_InAppPurchase_BetaTestersFree).OrderByDescending(e => e.TransactionDateUtc).FirstOrDefault();
                    if (betatesters != null)
                    {
                        LicenseBetaTesters  = helper.GetLicenseInfo(betatesters, "Beta Testers Reward");
                    }

                    licenseInfo = licenseInfo + LicenseMonthly?.ToString() + LicenseYearly?.ToString() + LicenseBetaTesters?.ToString();

                    // Notifying the Has properties as well matters because their getters are
                    // derived from these values.
                    OnPropertyChanged("LicenseMonthly");
                    OnPropertyChanged("LicenseYearly");
                    OnPropertyChanged("LicenseBetaTesters");

                    OnPropertyChanged("HasLicenseMonthly");
                    OnPropertyChanged("HasLicenseYearly");
                    OnPropertyChanged("HasLicenseBetaTesters");

                    activityIndicator.IsVisible = false;
                    lblLoading.IsVisible = false;
                });

              
            }
            catch (Exception ex)
            {
                // The exception message is appended to the alert text, and the loading indicators
                // remain visible.
                await PopupManager.ShowAlert(this, "Error", "An unexpected error occured reading the subscription information! " + ex.Message, "Ok");

            }
        }

        private void Back_Clicked(object sender, EventArgs e)
        {
            // Replacing MainPage discards this page rather than returning through a navigation
            // stack.
            Application.Current.MainPage = new MoreOptionsForm();
        }

        private void CancelSubscription_Clicked(object sender, EventArgs e)
        {
            Application.Current.MainPage = new WebViewForm(WebViewForm.TargetPage.CancelSubscription);
        }
    }
}
