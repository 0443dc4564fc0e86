/*
 * Shows app-store subscription prices and lets the user buy a monthly or yearly subscription,
 * claim a beta-tester in-app product, or restore earlier purchases. Each time the page appears it
 * creates a LicensingHelper and fetches prices for the two subscription IDs, then swaps the
 * loading indicators for price labels on the main thread. The purchase and restore handlers await
 * the helper, then read App.IsAppLicensed to decide whether to replace the application's main
 * page. The buy buttons' text also acts as state: only a button showing buyNowText starts a
 * purchase, and UpdateBuyButton changes it to "Purchased" for active subscriptions.
 */
using TuneItYourself.Services;
using System;
using System.Linq;
using System.Threading.Tasks;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace TuneItYourself
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class LicensingPage : ContentPage
    {
        public string PageTitle { get; set; } = "Purchases";

        public LicensingPage()
        {
            InitializeComponent();

            // Field initializers run before this body, so the Green/White defaults are replaced by
            // the colors the XAML gave the monthly button; UpdateBuyButton uses them to restore
            // both buttons.
            buyNowBackColor = btnBuyMonthly.BackgroundColor;
            buyNowTextColor = btnBuyMonthly.TextColor;

            // XAML bindings such as PageTitle resolve against the page itself.
            this.BindingContext = this;
        }

        /// <summary>
        /// Assigned in OnAppearing; every method and handler below dereferences it, so it stays
        /// null until the page has appeared once.
        /// </summary>
        Helpers.LicensingHelper _helper;
        
        protected async override void OnAppearing()
        {
            base.OnAppearing();

            try
            {
                // A new helper is built on every appearance, replacing any earlier one before
                // prices are fetched again.
                this._helper = new Helpers.LicensingHelper(this);
                await PopulateProducts();
            }
            catch (Exception ex)
            {
            }
        }

        protected override void OnDisappearing()
        {
            base.OnDisappearing();
        }

        protected override bool OnBackButtonPressed()
        {
            // The hardware back key navigates only when the on-screen back button is visible;
            // returning true always consumes the key, so the platform never handles it itself.
            if (btnBack.IsVisible == true)
            {
                Back_Clicked(this, EventArgs.Empty);
            }

            return true;
        }

        async Task PopulateProducts()
        {
            try
            {
                // Both subscription IDs go in one request; the results are matched back to each
                // button by product ID below.
                var subscriptions = await _helper.GetSubscriptionProducts(new string[]
                    { this._helper._prodID_Subscription_Monthly, this._helper._prodID_Subscription_Yearly });

                // The indicators are hidden and the buttons reset before the null check, so even
                // with no products returned the buttons read buyNowText and the price labels
                // become visible with their existing text.
                Xamarin.Forms.Device.BeginInvokeOnMainThread(() =>
                {
                    activityIndicatorMonthly.IsVisible = false;
                    activityIndicatorYearly.IsVisible = false;
                    
                    btnBuyMonthly.FontAttributes = FontAttributes.Bold;
                    btnBuyYearly.FontAttributes = FontAttributes.Bold;
                    btnBuyMonthly.Text = buyNowText;
                    btnBuyYearly.Text = buyNowText;
                    lblPriceMonthly.IsVisible = true;
                    lblPriceYearly.IsVisible = true;

                    if (subscriptions == null)
                    {
                        return;
                    }

                    // IDs are compared case-insensitively by lowering both sides; with no match
                    // the price label keeps its text and the per-month label stays hidden.
                    var monthly = subscriptions.Where(e => e.ProductId.ToLower() == this._helper._prodID_Subscription_Monthly.ToLower()).FirstOrDefault();
                    if (monthly != null)
                    {
                        this.lblPriceMonthly.Text = monthly.LocalizedPrice ?? "";
                        lblPerMonth.IsVisible = true;
                    }

                    var yearly = subscriptions.Where(e => e.ProductId.ToLower() == this._helper._prodID_Subscription_Yearly.ToLower()).FirstOrDefault();
                    if (yearly != null)
                    {
                        this.lblPriceYearly.Text = yearly.LocalizedPrice ?? "";
                        lblPerYear.IsVisible = true;
                        // The discount label appears only alongside a yearly price.
                        lblDiscountYearly.IsVisible = true;
                    }
                });
            }
            catch (Exception ex)
            {
                //In case internet connection is lost or another error occurs
                await PopupManager.ShowAlert(this, "Error", "An unexpected error occured downloading the subscription options from the app store!", "Ok");
            }
        }

        #region Purchase Functions

        Color buyNowBackColor = Color.Green;
        Color buyNowTextColor = Color.White;
        string buyNowText = "Buy Now";

        /// <summary>
        /// Both states leave the button enabled; because the buy handlers compare Text with
        /// buyNowText, a button set to "Purchased" ignores taps.
        /// </summary>
        void UpdateBuyButton(Button control, bool bPurchased)
        {
            if (bPurchased)
            {
                control.BackgroundColor = Color.White;
                control.TextColor = Color.Black;
                control.Text = "Purchased";
            }
            else
            {
                control.BackgroundColor = buyNowBackColor;
                control.TextColor = buyNowTextColor;
                control.Text = buyNowText;
            }

            control.IsEnabled = true;
        }

        async Task CheckExistingPurchases()
        {
            try
            {
                var existing = await this._helper.RestoreAllPurchases();

                // An empty or null result shows an alert and leaves the buttons and license labels
                // unchanged.
                if (existing == null || existing.Count() == 0)
                {
                    await PopupManager.ShowAlert(this, "Restore Subscriptions", "There were no existing Tune It Yourself subscriptions found for your account!", "Ok");
                    return;
                }

                string licenseInfo = "";

                Xamarin.Forms.Device.BeginInvokeOnMainThread(() =>
                {
                    // When a product has several transactions, the one with the latest
                    // TransactionDateUtc decides the button state, e.g. an older active monthly
                    // record is ignored if a newer inactive one exists.
                    var monthly = existing.Where(e => e.ProductId.ToLower() == this._helper._prodID_Subscription_Monthly.ToLower()).OrderByDescending(e => e.TransactionDateUtc).FirstOrDefault();
                    if (monthly != null)
                    {
                        var bActive = this._helper.IsActiveSubscription(monthly);
                        UpdateBuyButton(btnBuyMonthly, bActive);

                        licenseInfo += this._helper.GetLicenseInfo(monthly, "Monthly Subscription").ToString();
                    }

                    var yearly = existing.Where(e => e.ProductId.ToLower() == this._helper._prodID_Subscription_Yearly.ToLower()).OrderByDescending(e => e.TransactionDateUtc).FirstOrDefault();
                    if (yearly != null)
                    {
                        var bActive = this._helper.IsActiveSubscription(yearly);
                        UpdateBuyButton(btnBuyYearly, bActive);

                        licenseInfo += this._helper.GetLicenseInfo(yearly, "Yearly Subscription").ToString();
                    }

                    // The beta reward has no button, so it only adds license text.
                    var bonus = existing.Where(e => e.ProductId.ToLower() == this._helper._prodID_InAppPurchase_BetaTestersFree).OrderByDescending(e => e.TransactionDateUtc).FirstOrDefault();
                    if (bonus != null)
                    {
                        licenseInfo += this._helper.GetLicenseInfo(bonus, "Beta Testers Reward").ToString();
                    }

                    // The header appears only when at least one product added text; licenseInfo is
                    // filled inside this main-thread lambda.
                    lblLicenseInfoHeader.Text = string.IsNullOrEmpty(licenseInfo) ? "" : "License Information";
                    lblLicenseInfo.Text = licenseInfo ?? "";
                });
            }
            catch (TaskCanceledException ex)
            {
                // A cancelled task gets its own timeout message; this clause has to come before
                // the general Exception clause to be reached.
                await PopupManager.ShowAlert(this, "Timeout", "There were no existing purchases found or the app store failed to respond in a timely manner!", "Ok");
            }
            catch (Exception ex)
            {
                await PopupManager.ShowAlert(this, "Error", "An unexpected error occured checking for existing licenses from the app store!", "Ok");
            }
        }

        #endregion

        #region Events

        void Back_Clicked(object sender, EventArgs e)
        {
            Xamarin.Forms.Device.BeginInvokeOnMainThread(() =>
            {
                // Navigation replaces the root page rather than popping, choosing the page by
                // whether the app is licensed.
                if (App.IsAppLicensed)
                    Application.Current.MainPage = new MainPage();
                else
                    Application.Current.MainPage = new TryItOrBuyItPage();
            });
        }

        private async void BtnBuyYearly_Clicked(object sender, EventArgs e)
        {
            // The button's current text is the guard; UpdateBuyButton sets it to "Purchased" for
            // an active subscription.
            if (((Button)sender).Text != this.buyNowText)
            {
                //No point in repurchasing if they've already done so
                return;
            }

            await _helper.Purchase_Subscription(this._helper._prodID_Subscription_Yearly);

            // Only when App.IsAppLicensed is true after the purchase call does the page show the
            // app info popup and then replace the root with ConnectionTestForm; otherwise the user
            // stays here.
            if (App.IsAppLicensed)
            {
                Xamarin.Forms.Device.BeginInvokeOnMainThread(async () =>
                {
                    await PopupManager.ShowPopup(this, PopupManager.CustomPopup.AppInfo);
                    Application.Current.MainPage = new TuneItYourself.Views.ConnectionTestForm();
                });
            }
        }

        private async void BtnBuyMonthly_Clicked(object sender, EventArgs e)
        {
            // Same text guard as the yearly button.
            if (((Button)sender).Text != this.buyNowText)
            {
                //No point in repurchasing if they've already done so
                return;
            }

            // Follows the yearly flow with the monthly product ID.
            await _helper.Purchase_Subscription(this._helper._prodID_Subscription_Monthly);

            if (App.IsAppLicensed)
            {
                Xamarin.Forms.Device.BeginInvokeOnMainThread(async () =>
                {
                    await PopupManager.ShowPopup(this, PopupManager.CustomPopup.AppInfo);
                    Application.Current.MainPage = new TuneItYourself.Views.ConnectionTestForm();
                });
            }
        }

        private async void btnBetaTestersReward_Clicked(object sender, EventArgs e)
        {
            // Unlike the subscription buttons, this has no text guard, and on success it goes
            // straight to MainPage without the info popup.
            await _helper.Purchase_InAppProduct(this._helper._prodID_InAppPurchase_BetaTestersFree);

            if (App.IsAppLicensed)
            {
                Xamarin.Forms.Device.BeginInvokeOnMainThread(() =>
                {
                    Application.Current.MainPage = new MainPage();
                });
            }
        }

        private async void Restore_Clicked(object sender, EventArgs e)
        {
            try
            {
                // The busy overlay is shown here; the finally block hides it on every path,
                // including failures.
                layoutBusy.IsVisible = true;
                await CheckExistingPurchases();

                // Checked after CheckExistingPurchases returns; its label and button updates are
                // queued to the main thread and may not have run yet.
                if (App.IsAppLicensed)
                {
                    Xamarin.Forms.Device.BeginInvokeOnMainThread(async () =>
                    {
                        await PopupManager.ShowPopup(this, PopupManager.CustomPopup.AppInfo);
                        Application.Current.MainPage = new TuneItYourself.Views.ConnectionTestForm();
                    });
                }
            }
            catch (Exception ex)
            {
                // CheckExistingPurchases reports its own errors, so this alert covers failures
                // outside that call.
                await PopupManager.ShowAlert(this, "Error", "An unexpected error occured restoring your purchases. Please verify your internet and app store connection and try again!", "Ok");
            }
            finally
            {
                layoutBusy.IsVisible = false;
            }
        }

        #endregion
    }
}
