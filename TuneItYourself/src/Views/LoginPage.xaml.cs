/*
 * Connects the app to a cloud backup account. On construction the page reads the stored
 * credentials through their decrypt methods and sets buttons and fields from whether sync is
 * enabled. It then binds the entries to its own Email and Password properties. While the page is
 * visible it listens to the sync service's static status event and copies each message into an
 * activity label. Login checks the credentials with the sync service, saves them through the
 * encrypt methods with sync enabled, and starts a resync; logout saves empty credentials and turns
 * sync off. Navigation replaces the application's main page rather than pushing onto a stack.
 */
using System;
using TuneItYourself.Services;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace TuneItYourself.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class LoginPage : ContentPage
    {
        /// <summary>
        /// These are plain auto-properties that raise no change notification, so code that assigns
        /// them must call OnPropertyChanged for the bound entries to update, as logout does.
        /// </summary>
        public string Email { get; set; }
        public string Password { get; set; }
        public string PageTitle { get; set; } = "Connect to your RSCloud online account";

        public LoginPage()
        {
            InitializeComponent();

            // These are read before the binding context is set below, so the first binding shows
            // them without any change notification.
            Email = App.SettingsSvc.Settings.DecryptRSCloudUserName();
            Password = App.SettingsSvc.Settings.DecryptRSCloudPassword();

            // With sync already enabled the stored account counts as logged in: the credential
            // fields are locked and only logout is offered.
            if (App.SettingsSvc.Settings.EnableRSCloudSync)
            {
                btnLogin.IsVisible = false;
                btnForgotPassword.IsVisible = false;
                btnRegister.IsVisible = false;
                btnLogout.IsVisible = true;
                valueEmail.IsEnabled = false;
                valuePassword.IsEnabled = false;
                lblMessage.Text = "Your tunes will be backed up to the cloud.";
                lblMessage.IsVisible = true;
            }
            else
            {
                btnLogin.IsVisible = true;
                btnForgotPassword.IsVisible = true;
                btnRegister.IsVisible = true;
                btnLogout.IsVisible = false;
                valueEmail.IsEnabled = true;
                valuePassword.IsEnabled = true;
                lblMessage.Text = "Login to backup your tunes to the cloud.";
                lblMessage.IsVisible = true;
            }

            btnForceResync.IsVisible = false;

            BindingContext = this;

            // Pressing return in the email entry moves focus to the password entry; the password
            // handler is empty, so return there does not submit.
            valueEmail.Completed += (sender, e) => { valuePassword.Focus(); };
            valuePassword.Completed += (sender, e) => { };
        }

        protected override void OnAppearing()
        {
            // The event is static, so this handler must be removed in OnDisappearing or the
            // service would keep this page alive and keep updating it. Calling the handler once
            // right away shows the last status without waiting for the next event.
            RSCloudSyncService.OnStatusUpdated += RSCloudSyncService_OnStatusUpdated;
            RSCloudSyncService_OnStatusUpdated(null, RSCloudSyncService.LastStatusMessage);

            base.OnAppearing();
        }

        protected override void OnDisappearing()
        {
            RSCloudSyncService.OnStatusUpdated -= RSCloudSyncService_OnStatusUpdated;

            base.OnDisappearing();
        }

        /// <summary>
        /// The event may be raised off the UI thread, so the label is set on the main thread; a
        /// null message clears it.
        /// </summary>
        private void RSCloudSyncService_OnStatusUpdated(object sender, string e)
        {
            Device.BeginInvokeOnMainThread(() =>
            {
                lblActivity.Text = e ?? "";
            });
        }

        /// <summary>
        /// Returning true stops the platform's default back handling; the main page is swapped
        /// exactly as the Back button does.
        /// </summary>
        protected override bool OnBackButtonPressed()
        {
            Back_Clicked(this, EventArgs.Empty);
            return true;
        }

        public void Back_Clicked(object sender, EventArgs e)
        {
            Application.Current.MainPage = new MoreOptionsForm();
        }

        private void ForgotPassword_Clicked(object sender, EventArgs e)
        {
            Application.Current.MainPage = new WebViewForm(WebViewForm.TargetPage.RSCloudForgotPassword);
        }

        private void CreateAccount_Clicked(object sender, EventArgs e)
        {
            Application.Current.MainPage = new WebViewForm(WebViewForm.TargetPage.RSCloudRegister);
        }

        /// <summary>
        /// Every saved tune is marked for resync, and the marking is awaited before BeginResync
        /// runs; the storage service is disposed as soon as marking ends.
        /// </summary>
        private async void ForceResync_Clicked(object sender, EventArgs e)
        {
            using (var svc = new TuneStorageService())
                await svc.MarkAllSavedTunesForResync();

            RSCloudSyncService.BeginResync();
        }

        private void Logout_Clicked(object sender, EventArgs e)
        {
            // Clearing the properties and then raising both notifications empties the bound
            // entries before the blank values are saved.
            Email = string.Empty;
            Password = string.Empty;

            OnPropertyChanged("Email");
            OnPropertyChanged("Password");

            App.SettingsSvc.Settings.EnableRSCloudSync = false;
            App.SettingsSvc.Settings.EncryptRSCloudUserName(Email);
            App.SettingsSvc.Settings.EncryptRSCloudPassword(Password);
            App.SettingsSvc.Save();

            // The sync service is reinitialised with the now-empty credentials so it stops using
            // the old account.
            RSCloudSyncService.Initialise(Email, Password);

            Device.BeginInvokeOnMainThread(() =>
            {
                btnLogin.IsVisible = true;
                btnLogout.IsVisible = false;
                btnForgotPassword.IsVisible = true;
                btnRegister.IsVisible = true;
                valueEmail.IsEnabled = true;
                valuePassword.IsEnabled = true;
                lblMessage.Text = "Logout successful, RSCloud sync has been disabled.";
                lblMessage.IsVisible = true;
                lblIconSuccess.IsVisible = false;
                lblIconFailure.IsVisible = false;
                activityIndicator.IsVisible = false;
            });
        }

        private async void Login_Clicked(object sender, EventArgs e)
        {
            string errorMessage = null;
            bool success = false;

            try
            {
                // Input is locked while connecting; the finally block unlocks it on every exit
                // path.
                Device.BeginInvokeOnMainThread(() =>
                {
                    btnLogin.IsEnabled = false;
                    btnForgotPassword.IsEnabled = false;
                    btnRegister.IsEnabled = false;
                    valueEmail.IsEnabled = false;
                    valuePassword.IsEnabled = false;
                    activityIndicator.IsVisible = true;
                    lblMessage.Text = "Connecting..";
                    lblMessage.IsVisible = true;
                    lblIconSuccess.IsVisible = false;
                    lblIconFailure.IsVisible = false;
                });
                // An early return still runs the finally block: success is false and errorMessage
                // is null, so the page shows the failure icon and "An unknown error occured!"
                // behind the alert.
                if (string.IsNullOrWhiteSpace(Email))
                {
                    await PopupManager.ShowAlert(this, "Incomplete", "You must enter a valid email address!", "Close");
                    return;
                }
                if (string.IsNullOrWhiteSpace(Password))
                {
                    await PopupManager.ShowAlert(this, "Incomplete", "You must enter a valid password!", "Close");
                    return;
                }

                (success, errorMessage) = await RSCloudSyncService.ValidateCredentials(Email, Password);

                // When validation fails nothing is saved, and the service's error message is shown
                // by the finally block.
                if (!success)
                    return;

                // Credentials are stored only after the service accepts them.
                App.SettingsSvc.Settings.EnableRSCloudSync = true;
                App.SettingsSvc.Settings.EncryptRSCloudUserName(Email);
                App.SettingsSvc.Settings.EncryptRSCloudPassword(Password);
                App.SettingsSvc.Save();

                Device.BeginInvokeOnMainThread(() =>
                {
                    lblMessage.Text = "Connected, triggering sync..";
                });

                RSCloudSyncService.BeginResync();
            }
            catch (Exception)
            {
            }
            finally
            {
                // This runs for every exit, including a swallowed exception, and picks the final
                // view from success alone. If an exception is thrown after validation succeeds,
                // for example while saving or starting the resync, the success view is still
                // shown.
                Device.BeginInvokeOnMainThread(() =>
                {
                    btnLogin.IsEnabled = true;
                    btnForgotPassword.IsEnabled = true;
                    btnRegister.IsEnabled = true;
                    activityIndicator.IsVisible = false;

                    if (success)
                    {
                        lblIconSuccess.IsVisible = true;
                        lblMessage.Text = "Login Successful, your tunes will be backed up to the cloud.";
                        btnLogin.IsVisible = false;
                        btnLogout.IsVisible = true;
                        btnForgotPassword.IsVisible = false;
                        btnRegister.IsVisible = false;
                        // After a successful login the back button reads Close, since the page has
                        // nothing left to do.
                        btnBack.Text = "Close";
                        valueEmail.IsEnabled = false;
                        valuePassword.IsEnabled = false;
                    }
                    else
                    {
                        valueEmail.IsEnabled = true;
                        valuePassword.IsEnabled = true;
                        btnForgotPassword.IsVisible = true;
                        btnRegister.IsVisible = true;
                        lblIconFailure.IsVisible = true;
                        lblMessage.Text = errorMessage ?? "An unknown error occured!";
                    }
                });
            }
        }
    }
}
