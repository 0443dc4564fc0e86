/*
 * Edits the app settings on a page bound to itself. The constructor copies the stored values from
 * App.SettingsSvc into the page's properties. Save validates, writes them back, saves and leaves.
 * Cancel, the hardware back button and Save each replace the main page with MoreOptionsForm. A
 * hidden tap counter can reveal the debug trace toggle, and a confirmed popup reset is only
 * recorded here and applied when Save runs.
 */
using System;
using System.Threading.Tasks;
using TuneItYourself.Services;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using TuningEngine.Enums;
using TuneItYourself.Interfaces;

namespace TuneItYourself.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class SettingsForm : ContentPage
    {
        /// <summary>
        /// Working copies of the settings; nothing is stored until Save_Clicked copies them back.
        /// </summary>
        public TuningEngine.Enums.Units UIUnits { get; set; }
        public string PageTitle { get; set; } = "Settings";
        public bool UIDebugTrace { get; set; }
        public bool UISkipIntroVideo { get; set; }
        public bool UIEnableNotificationSounds { get; set; } = true;
        public bool UIAutoProcessTelemetry { get; set; } = true;

        
        /// <summary>
        /// Counts taps on the hidden control and is never reset, so once it reaches 16 the toggle
        /// stays shown while this page lives.
        /// </summary>
        private int _hiddenCount = 0;
        /// <summary>
        /// Set by a confirmed reset and read only by Save_Clicked, so leaving through Cancel or
        /// back discards the reset.
        /// </summary>
        private bool _bResetPopups = false;

        public SettingsForm ()
        {
			// The properties are filled before InitializeComponent and BindingContext, so the
			// first bind already sees the stored values.
			UIUnits = App.SettingsSvc.Settings.Units;
            UIDebugTrace = App.SettingsSvc.Settings.EnableDebugTrace;
            UISkipIntroVideo = App.SettingsSvc.Settings.SkipIntroVideo;
            UIEnableNotificationSounds = App.SettingsSvc.Settings.EnableAudioNotifications;
            UIAutoProcessTelemetry = App.SettingsSvc.Settings.EnableAutoProcessTelemetry;            
            
            InitializeComponent ();
            BindingContext = this;
            // The debug trace row starts visible only when tracing is already on; otherwise
            // Hidden_Clicked can reveal it.
            labelDebugTrace.IsVisible = UIDebugTrace;
            valueDebugTrace.IsVisible = UIDebugTrace;
            
            // The picker lists every Units value and starts on the stored one.
            valueUOM.ItemsSource = Enum.GetValues(typeof(TuningEngine.Enums.Units));
            valueUOM.SelectedItem = UIUnits;

            // Get our Version/Build..
            var appVersionAndBuild = DependencyService.Get<IAppVersionAndBuild>();
            if (appVersionAndBuild != null)
            {
                // A null display version is shown as empty text.
                lblVersion.Text = appVersionAndBuild.GetDisplayVersion() ?? "";
            }
        }

        protected override bool OnBackButtonPressed()
        {
            Cancel_Clicked(this, new EventArgs());
            // Returning true stops the default back navigation, since Cancel_Clicked has already
            // swapped the main page.
            return true;
        }


        private async Task<bool> ValidateParams()
        {
            // Also fails when nothing is selected, because null is not a Units value.
            if(valueUOM.SelectedItem is TuningEngine.Enums.Units == false)
            {
                await PopupManager.ShowAlert(this, "Incomplete", "You must select a valid Unit of Mesaure!", "Close");
                return false;
            }

            return true;
        }

        private void Cancel_Clicked(System.Object sender, System.EventArgs e)
        {
            Xamarin.Forms.Application.Current.MainPage = new MoreOptionsForm();
        }
     

        private async void Save_Clicked(System.Object sender, System.EventArgs e)
        {
            // Validate
            if (await ValidateParams() == false)
                return;

            // Reset our popup settings..
            if(_bResetPopups)
                App.SettingsSvc.ResetAllHiddenPopups();


            // Save Settings...
            App.SettingsSvc.Settings.Units = UIUnits;
            App.SettingsSvc.Settings.EnableDebugTrace = UIDebugTrace;
            App.SettingsSvc.Settings.SkipIntroVideo = UISkipIntroVideo;
            App.SettingsSvc.Settings.EnableAudioNotifications = UIEnableNotificationSounds;
            App.SettingsSvc.Settings.EnableAutoProcessTelemetry = UIAutoProcessTelemetry;
            App.SettingsSvc.Save();

            // Applies the sound choice to the live audio service as well as storing it.
            App.Audio.Enabled = UIEnableNotificationSounds;

            // Go back to main screen...
            Xamarin.Forms.Application.Current.MainPage = new MoreOptionsForm();
        }


        #region Enable Debug Trace

        private void Hidden_Clicked(System.Object sender, System.EventArgs e)
        {
            // only count if the debug trace setting is allowed
            if (App.EnableDebugTraceSetting == false)
                return;

            _hiddenCount++;
            // With the setting allowed, the sixteenth tap and every later one show the toggle.
            if(_hiddenCount >= 16)
            {
                labelDebugTrace.IsVisible = true;
                valueDebugTrace.IsVisible = true;
            }
        }

        #endregion

        #region Reset Popups

        private async void btnResetNotificationPopups_Clicked(object sender, EventArgs e)
        {
            // Choosing Cancel leaves the flag unchanged.
            if (await PopupManager.ShowAlert(this, "Reset Popups", "Are you sure you want all popup's to start showing up again?.", "Reset", "Cancel") == false)
                return;

            _bResetPopups = true;
        }

        #endregion
    }
}
