/*
 * Drives the home screen. The constructor sets visibility based on demo mode, sizes buttons to the
 * screen and labels the game selector. OnAppearing subscribes to licensing changes, may start a
 * background subscription check, may ask for a store review and then shows hints. The button
 * handlers replace Application.Current.MainPage with a freshly built form rather than pushing onto
 * a navigation stack. The selected game lives in App.GameInterface, and the selector handlers
 * update it together with the button text.
 */
using System;
using System.Threading.Tasks;

using Xamarin.Forms;
using Xamarin.Essentials;

using TuneItYourself.Services;
using Plugin.StoreReview;

namespace TuneItYourself
{
    public partial class MainPage : ContentPage
    {
        public MainPage()
        {
            InitializeComponent();

            lblDemoMode.IsVisible = App.DemoMode;     // Show / Hide demo mode label

            // Demo users see the subscription button and lose the nutshell guide button.
            // App_OnLicensingStatusChanged repeats these same three assignments when the licence
            // changes.
            btnSubscriptionOptions.IsVisible = App.DemoMode;
            btnTIAN.IsVisible = !App.DemoMode;

            // This runs before layout, when the page's own Width and Height are not yet set. That
            // is why the sizing method prefers the platform-reported size.
            UpdateButtonSizesForScreenResolution();
            UpdateGameSelectorForScreenResolution();

            var gameHelper = new Helpers.GameInterfaceSelectorHelper();
            btnInterface.Text = gameHelper.GetName(App.GameInterface);
        }

        protected override async void OnAppearing()
        {
            base.OnAppearing();

            // The handler is removed again in OnDisappearing, so a page that is no longer shown is
            // not updated or kept referenced through the App event.
            App.OnLicensingStatusChanged += App_OnLicensingStatusChanged;

            // When app first opens, check with licensing server to make sure subscription is still valid
            if (App.IsAppLicensed && !App.RemoteSubscriptionChecked)
            {
                // This is fire-and-forget: OnAppearing does not wait on the network, and
                // exceptions from the refresh are not observed here.
                _ = Task.Run(async () =>                // Kick off as background thread in case of network delay
                {
                    await App.RefreshRemoteSubscriptionStatus();
                });
            }

            // Prompt for review
            if (!App.HasPromptedForReview)
            {
                // Because this is awaited, the hints popup only appears after any review prompt
                // has finished.
                await PromptForReviewIfRequired();
            }

            // Show Main Page hints
            PopupManager.BeginShowPopup(this, PopupManager.CustomPopup.MainPageInfo);
        }

        protected override void OnDisappearing()
        {
            App.OnLicensingStatusChanged -= App_OnLicensingStatusChanged;
            base.OnDisappearing();
        }

        protected override bool OnBackButtonPressed()
        {
            // Ignore Back button.
            return true;
        }

        /// <summary>
        /// Reads the control's Grid.Column attached value and resizes that column. For example, a
        /// button in column 2 resizes ColumnDefinitions[2], and an int width converts to an
        /// absolute GridLength.
        /// </summary>
        private void SetColumnWidth(Grid grid, BindableObject control, GridLength width)
        {
            var column = (int)control.GetValue(Grid.ColumnProperty);
            grid.ColumnDefinitions[column].Width = width;
        }

        private void UpdateGameSelectorForScreenResolution()
        {
            // Small screens (some older phones)
            if (App.PlatformScreenWidth < 340)
            {
                // Adjust the width of the < > buttons for small width screen
                SetColumnWidth(gridGameSelector, btnInterfacePrevious, 50);
                SetColumnWidth(gridGameSelector, btnInterfaceNext, 50);
            }
        }

        /// <summary>
        /// The checks run in this order: not yet prompted, licensed, review supported, a known
        /// platform, and at least ten saved tunes. When the plugin or platform is unsupported, only
        /// the in-memory flag is set, so the checks repeat on the next launch. The flag is
        /// persisted to settings only after the prompt has actually been shown.
        /// </summary>
        private async Task PromptForReviewIfRequired()
        {
            if (!App.HasPromptedForReview)
            {
                // Only ask for paying users
                if (!App.IsAppLicensed)
                {
                    return;
                }

                // Any exception ends the attempt silently. If it is thrown before the flag is set,
                // the prompt is tried again on the next appearance.
                try
                {
                    // Verify that the current installation supports the store review method
                    if (!CrossStoreReview.IsSupported)
                    {
                        // Flag as prompted so we don't prompt again
                        App.HasPromptedForReview = true;
                        return;
                    }

                    string appId = null;
                    if (DeviceInfo.Platform == DevicePlatform.Android)
                    {
                        appId = "YOUR_ANDROID_PACKAGE_NAME";
                    }
                    else if (DeviceInfo.Platform == DevicePlatform.iOS)
                    {
                        appId = "YOUR_ITUNES_APP_ID";
                    }

                    if (string.IsNullOrEmpty(appId))
                    {
                        // Flag as prompted so we don't prompt again
                        App.HasPromptedForReview = true;
                        return;
                    }

                    // Get number of tunes saved
                    using (var storageSvc = new TuneStorageService())
                    {
                        var savedTunesCount = await storageSvc.CountSavedTunes();

                        // For example, with 9 saved tunes this returns without setting any flag,
                        // so the count is checked again each time the page appears.
                        if (savedTunesCount < 10)
                        {
                            // Don't prompt to review until they seem to be using the app
                            return;
                        }
                    }

                    // Ask user to review
                    var ratePrompt = await PopupManager.ShowAlert(this, "Rate this app", "Please let us know what you think about this app by leaving an app rating.\r\n\r\nWould you like to rate this app?", "Yes", "No");

                    // The flag is set whatever the answer, so declining also stops future prompts.
                    App.HasPromptedForReview = true;
                    App.SettingsSvc.Settings.HasPromptedForReview = true;
                    App.SettingsSvc.Save();

                    if (ratePrompt)
                    {
                        CrossStoreReview.Current.OpenStoreReviewPage(appId);
                    }
                }
                catch (System.Exception)
                {
                    // Don't prompt, failed on some environment
                }
            }
        }

        private void App_OnLicensingStatusChanged(object sender, EventArgs e)
        {
            // The event can be raised from a background thread, such as the refresh started in
            // OnAppearing, so the control updates are marshalled to the UI thread.
            Device.BeginInvokeOnMainThread(() =>
            {
                lblDemoMode.IsVisible = App.DemoMode;     // Show / Hide demo mode label

                btnSubscriptionOptions.IsVisible = App.DemoMode;
                btnTIAN.IsVisible = !App.DemoMode;
            });
        }

        private void UpdateButtonSizesForScreenResolution()
        {
            // A platform size of 0 or less means it was not reported, so the page size is used
            // instead.
            int width = App.PlatformScreenWidth > 0 ? App.PlatformScreenWidth : (int)this.Width;
            int height = App.PlatformScreenHeight > 0 ? App.PlatformScreenHeight : (int)this.Height;

            // Resize buttons and fonts if required
            int imgSize = 120; // default

            // Multiple conditions in case pixels are wrongly scaled / reported
            if (width > 0 && width < 300)
            {
                imgSize = 80;
            }
            else if (width < 360)
            {
                imgSize = 100;
            }
            else if (width < 450)
            {
                imgSize = 120;
            }
            else if (width >= 450)
            {
                imgSize = 150;
            }

            // The first column and row of each grid get the same value, so the image cell in each
            // grid is square.
            gridAdd.ColumnDefinitions[0].Width = imgSize;
            gridAdd.RowDefinitions[0].Height = imgSize;
            gridEdit.ColumnDefinitions[0].Width = imgSize;
            gridEdit.RowDefinitions[0].Height = imgSize;
            gridCodriver.ColumnDefinitions[0].Width = imgSize;
            gridCodriver.RowDefinitions[0].Height = imgSize;
        }

        #region --- Event Triggers ---

        private void NewTune_Clicked(object sender, EventArgs e)
        {
            // A new tune starts with the units the user chose in settings.
            var tuneModel = new Models.CurrentTune();
            tuneModel.UserParams.Units = App.SettingsSvc.Settings.Units;

            Application.Current.MainPage = new Views.UserValuesForm(tuneModel);
        }

        private void LoadTune_Clicked(object sender, EventArgs e)
        {
            Application.Current.MainPage = new Views.SelectTuneForm();
        }

        private void TuningInANutshell_Clicked(object sender, EventArgs e)
        {
            Application.Current.MainPage = new Views.TuningInANutshellForm();
        }

        private void SubscriptionOptions_Clicked(object sender, EventArgs e)
        {
            // Don't save the page as it must always be fresh to allow new purchases
            Application.Current.MainPage = new LicensingPage();
        }

        private void Settings_Clicked(object sender, EventArgs e)
        {
            Application.Current.MainPage = new Views.SettingsForm();
        }

        private void MoreOptions_Clicked(object sender, EventArgs e)
        {
            Application.Current.MainPage = new Views.MoreOptionsForm();
        }

        private void ConnectionTest_Clicked(object sender, EventArgs e)
        {
            Application.Current.MainPage = new Views.ConnectionTestForm(App.GameInterface);
        }

        private async void CoDriver_Clicked(object sender, EventArgs e)
        {
            // In demo mode the alert is shown and the page stays where it is.
            if (App.DemoMode)
            {
                await PopupManager.ShowAlert(this, "Demo Mode", "Co-driver mode is not available in the trial version of Tune It Yourself!", "Ok");
            }
            else
            {
                Application.Current.MainPage = new Views.CoDriverForm();
            }
        }

        private async void Interface_Clicked(object sender, EventArgs e)
        {
            var txtFM7 = "Forza Motorsport 7";
            var txtFM8 = "Forza Motorsport 2023";
            var txtFH4 = "Forza Horizon 4";
            var txtFH5 = "Forza Horizon 5";

            // Any result that matches none of the four names leaves both the selection and the
            // button text unchanged.
            var action = await PopupManager.ShowActionSheet(this, "Select your game interface?", null, new System.Collections.Generic.List<string> { txtFM7, txtFM8, txtFH4, txtFH5 });

            // Update the app level variable
            if (action == txtFM7)
            {
                App.GameInterface = TuningEngine.Enums.GameIDs.FM7;
                btnInterface.Text = action;
            }
            else if (action == txtFM8)
            {
                App.GameInterface = TuningEngine.Enums.GameIDs.FM8;
                btnInterface.Text = action;
            }
            else if (action == txtFH4)
            {
                App.GameInterface = TuningEngine.Enums.GameIDs.FH4;
                btnInterface.Text = action;
            }
            else if (action == txtFH5)
            {
                App.GameInterface = TuningEngine.Enums.GameIDs.FH5;
                btnInterface.Text = action;
            }
        }

        private void InterfacePrevious_Clicked(object sender, EventArgs e)
        {
            var gameHelper = new Helpers.GameInterfaceSelectorHelper();
            // The helper returns the game ID and its display name together, so App.GameInterface
            // and the button label are set from one source.
            var selected = gameHelper.Previous(App.GameInterface);
            App.GameInterface = selected.Item1;
            btnInterface.Text = selected.Item2;
        }

        private void InterfaceNext_Clicked(object sender, EventArgs e)
        {
            var gameHelper = new Helpers.GameInterfaceSelectorHelper();
            // Mirrors InterfacePrevious_Clicked but steps the selection in the other direction.
            var selected = gameHelper.Next(App.GameInterface);
            App.GameInterface = selected.Item1;
            btnInterface.Text = selected.Item2;
        }

        #endregion
    }
}
