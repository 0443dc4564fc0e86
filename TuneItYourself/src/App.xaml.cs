/*
 * Sets up the Xamarin.Forms application on startup. It loads the saved settings, starts a
 * background local licence check, restores the last game interface and the audio setting, shows
 * the launcher page, and starts cloud sync when a user name and password are stored. Licensing
 * state lives in static members shared across the app: DemoMode is derived from it, and
 * OnLicensingStatusChanged is raised after a local check succeeds. On resume, the app clears the
 * remote-checked flag when more than three days have passed since the last successful remote
 * restore.
 */
using System;

using Xamarin.Forms;
using TuneItYourself.Services;
using TuneItYourself.Helpers;

namespace TuneItYourself
{
    public partial class App : Application
    {
		public App()
		{
			Xamarin.Forms.PlatformConfiguration.iOSSpecific.Application.SetEnableAccessibilityScalingForNamedFontSizes(Xamarin.Forms.Application.Current.On<Xamarin.Forms.PlatformConfiguration.iOS>(), false);

            InitializeComponent();

            // Created first because every later step reads SettingsSvc.Settings. The licence check
            // that follows is not awaited, so IsAppLicensed and DemoMode keep their earlier values
            // until it finishes.
            SettingsSvc = new SettingsService();

            // check licensing
            System.Threading.Tasks.Task.Run(async () => { await App.RefreshLocalSubscriptionStatus(); });

            HasPromptedForReview = SettingsSvc.Settings.HasPromptedForReview;

            GameInterface = SettingsSvc.Settings.LastGameInterface;

            // audio
            Audio = new AudioHelper();
            Audio.Enabled = SettingsSvc.Settings.EnableAudioNotifications;

            MainPage = new LauncherPage(SettingsSvc.Settings.SkipIntroVideo);

            // start RSCloudSync service if enabled in settings
            if (SettingsSvc.Settings.EnableRSCloudSync)
            {
                string uname = SettingsSvc.Settings.DecryptRSCloudUserName();
                string pw = SettingsSvc.Settings.DecryptRSCloudPassword();
                // Sync starts only when both decrypted values are non-empty. Otherwise the setting
                // stays enabled but no service is initialised.
                if (!String.IsNullOrEmpty(uname) && !String.IsNullOrEmpty(pw))
                {
                    RSCloudSyncService.Initialise(uname, pw);
                }
            }

        }

        // Default screen size in portrait ignoring status bar height
        public static int PlatformScreenHeight { get; set; }
        public static int PlatformScreenWidth { get; set; }

        public static bool DemoMode
        {
            // Not stored anywhere: it is always the inverse of IsAppLicensed.
            get { return !IsAppLicensed; }
        }

        /// <summary>
        /// Each game has one fixed demo car, given as an ID string and a display name.
        /// </summary>
        public static string DemoCarID_FM7 { get { return "1247"; } } // Radical SR8
        public static string DemoCarName_FM7 { get { return "Radical SR8"; } }

        public static string DemoCarID_FM8 { get { return "3035"; } } // 2018 KTM X-Bow GT4
        public static string DemoCarName_FM8 { get { return "2018 KTM X-Bow GT4"; } }

        public static string DemoCarID_FH4 { get { return "444"; } } // 1993 Skyline GT-R VSpec
        public static string DemoCarName_FH4 { get { return "1993 Skyline GT-R V-SPEC"; } }

        public static string DemoCarID_FH5 { get { return "1272"; } } // 1992 Ford Escort RS Cosworth
        public static string DemoCarName_FH5 { get { return "1992 Ford Escort RS Cosworth"; } }

        public static async System.Threading.Tasks.Task RefreshLocalSubscriptionStatus()
        {
            try
            {
                // The service is disposed before the event is raised. If the check throws, the
                // event is never raised and LocalSubscriptionChecked keeps its earlier value.
                using (var svc = new SubscriptionStateService())
                {
                    IsAppLicensed = await svc.IsLicensed();
                    LocalSubscriptionChecked = true;
                }
                OnLicensingStatusChanged?.Invoke(null, EventArgs.Empty);
            }
            catch (Exception)
            {
                // swallow exception
            }
        }

        public static async System.Threading.Tasks.Task RefreshRemoteSubscriptionStatus()
        {
            try
            {
                // The finally block clears this flag even when the restore throws. In that case
                // RemoteSubscriptionChecked and the timestamp are left unchanged.
                if (_bCheckingRemoteSubscription) return;
                _bCheckingRemoteSubscription = true;
                // refresh remote subscription status
                var helper = new LicensingHelper(null);
                await helper.RestoreAllPurchases();
                RemoteSubscriptionChecked = true;
                _lastRemoteSubscriptionCheckUTC = DateTime.UtcNow;
            }
            catch (Exception)
            {
                // swallow exception
            }
            finally
            {
                _bCheckingRemoteSubscription = false;
            }
        }

        public static event EventHandler OnLicensingStatusChanged;

        protected override void OnStart()
        {
            // Handle when your app starts
         }

        protected override void OnSleep()
        {
            // Handle when your app sleeps
        }

        protected override void OnResume()
        {
            // Handle when your app resumes
            RSCloudSyncService.BeginResync();

            // For example, if the last restore was four days ago, TotalDays is 4, which is greater
            // than 3, so the flag is cleared.
            if (DateTime.UtcNow.Subtract(_lastRemoteSubscriptionCheckUTC).TotalDays > 3)
            {
                RemoteSubscriptionChecked = false;
            }
        }


    } // class
} // ns
