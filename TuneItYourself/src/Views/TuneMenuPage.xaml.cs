using System;
using Plugin.InAppBilling;
using Rg.Plugins.Popup.Services;
using System.Resources;
using System.Linq;
using System.Threading.Tasks;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using Xamarin.Essentials;
using Xamarin.Forms.PlatformConfiguration;

using TuningEngine.Enums;
using TelemetryInterfaces;
using TuneItYourself.Models;
using TuneItYourself.Helpers;
using TuneItYourself.Services;
using TuneItYourself.Views;

namespace TuneItYourself.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class TuneMenuPage : ContentPage
    {
        #region Private Properties

        CurrentTune _currentTune;

        string _chassis_AssessmentString;
        string _gearing_AssessmentString;

        #endregion

        #region Public Properties

        public string  PageTitle { get; set; } = "Tuning";

        public UserParams TuneParams
        {
            get { return _currentTune.UserParams; }
        }

        public string  Chassis_AssessmentString
        {
            get { return _chassis_AssessmentString; }
            set
            {
                _chassis_AssessmentString = value;
                OnPropertyChanged("Chassis_AssessmentString");
            }
        }

        public string Gearing_AssessmentString
        {
            get { return _gearing_AssessmentString; }
            set
            {
                _gearing_AssessmentString = value;
                OnPropertyChanged("Gearing_AssessmentString");
            }
        }
        #endregion

        #region Constructors
        public TuneMenuPage() : this(new CurrentTune())
        {
        }
        // used after current tune has been determined
        public TuneMenuPage(CurrentTune currentTune)
        {
            InitializeComponent();
            UpdateButtonSizesForScreenResolution();

            // initialize parameters
            _currentTune = currentTune;
            _currentTune.ResetCalculators();

            // set debug
	        lblDebug.IsVisible = App.EnableDebugTrace;
	        txtDebug.IsVisible = App.EnableDebugTrace;

            // create an empty tune if this is a new tune (this is just a failsafe)
            if (_currentTune?.UserParams == null)
            {
                _currentTune.UserParams = new UserParams()
                {
                    TuneName = "New Tune",
                    GameID = App.GameInterface
                };
            }

            PageTitle = TuneParams.TuneName;

            // update chassis step label
            if (_currentTune.TuningStep_Chassis == TuningSteps_Chassis.TrackAnalysis)
                lblChassisStep.Text = "Track Analysis";
            else if (_currentTune.TuningStep_Chassis == TuningSteps_Chassis.RideHeight)
                lblChassisStep.Text = "Ride Height";
            else if (_currentTune.TuningStep_Chassis == TuningSteps_Chassis.Suspension)
                lblChassisStep.Text = "Suspension";
            else if (_currentTune.TuningStep_Chassis == TuningSteps_Chassis.Brakes)
                lblChassisStep.Text = "Brakes";
            else
                lblChassisStep.Text = "Chassis";

            // show or hide restart button
            btnResetChassis.IsVisible = _currentTune.TuningStep_Chassis > 0;
            btnResetGears.IsVisible = _currentTune.TuningStep_Gearing > 0;

            // Binding context is set after the assessment fields exist but before UpdateLabels, so
            // the property-changed events raised there reach the bound labels.
            BindingContext = this;

            // debug output box
            txtDebug.Text = _currentTune?.GetTuneParamsDebugString() ?? "";

            UpdateLabels();
        }

        protected override void OnAppearing()
        {
            base.OnAppearing();
            // The info popup is requested each time the page appears, including after Restart
            // rebuilds the page.
            PopupManager.BeginShowPopup(this, PopupManager.CustomPopup.TuneMenuInfo);
        }

        protected override void OnDisappearing()
        {
            base.OnDisappearing();
        }

        protected override bool OnBackButtonPressed()
        {
            // The hardware back button goes through the same save-and-return path as Main Menu
            // instead of popping the page.
            Close_Clicked(this, EventArgs.Empty);
            // Return true to indicate that we've handled it
            return true;
        }

        // Tablets use a larger resolution, so make the buttons more rounded to avoid looking like squares
        void UpdateButtonSizesForScreenResolution()
        {
            // In the constructor the page has not been laid out, so Width and Height are normally
            // -1; the platform-reported size is preferred and a non-positive fallback drops into
            // the width rules below.
            var screenWidth = App.PlatformScreenWidth > 0 ? App.PlatformScreenWidth : (int)this.Width;
            var screenHeight = App.PlatformScreenHeight > 0 ? App.PlatformScreenHeight : (int)this.Height;

            var buttonSize = 128; // default

            // A width of 0 or less skips the first branch and lands in the "< 360" branch, giving
            // 120. Example: width 400 gives 150, width 500 gives 180.
            if (screenWidth > 0 && screenWidth < 300)
                buttonSize = 100;
            else if (screenWidth < 360)
                buttonSize = 120;
            else if (screenWidth < 450)
                buttonSize = 150;
            else if (screenWidth >= 450)
                buttonSize = 180; 

            // chassis
            // Column 0 and row 2 hold the image button, so both are set to buttonSize to keep it
            // square; the XAML default of 128 applies until this runs.
            gridChassis.ColumnDefinitions[0].Width = buttonSize;
            gridChassis.RowDefinitions[2].Height = buttonSize;

            // gears
            gridGears.ColumnDefinitions[0].Width = buttonSize;
            gridGears.RowDefinitions[2].Height = buttonSize;

        }
        
        void UpdateLabels()
        {
            Chassis_AssessmentString = _currentTune.GetTuneStatus(_currentTune.TuningStep_Chassis);
            // TuneComplete shows green, DataEntry shows black, and every in-progress step shows blue.
            lblChassisStepDesc.TextColor = this._currentTune.TuningStep_Chassis == TuningSteps_Chassis.TuneComplete ? Xamarin.Forms.Color.Green : 
                                              this._currentTune.TuningStep_Chassis == TuningSteps_Chassis.DataEntry ? Color.Black : Color.Blue;

            Gearing_AssessmentString = _currentTune.GetTuneStatus(_currentTune.TuningStep_Gearing);
            lblGearingStepDesc.TextColor = this._currentTune.TuningStep_Gearing == TuningSteps_Gearing.TuneComplete ? Xamarin.Forms.Color.Green : 
                                              this._currentTune.TuningStep_Gearing == TuningSteps_Gearing.Step0_DataEntry ? Color.Black : Color.Blue;

        }

        async Task<bool> ValidateParams()
        {
	        if(String.IsNullOrEmpty(TuneParams.TuneName))
            {
                // Only an empty or null tune name blocks navigation; any other value passes.
                await PopupManager.ShowAlert(this, "Incomplete", 
                                           "You must select a valid name for this tune!", 
                                           "Close");
                return false;
            }
            return true;
        }

        #endregion

        #region Event Handlers

        void Edit_Clicked(object sender, EventArgs e)
        {
            // Replacing MainPage discards this page instead of pushing onto a navigation stack;
            // every navigation here does the same.
            Application.Current.MainPage = new UserValuesForm(_currentTune);
        }

        async void Close_Clicked(object sender, EventArgs e)
        {
            // A failed validation skips the save but still returns to the main menu, so an unnamed
            // tune is left without its last changes saved.
            if (await ValidateParams())
            {
                // save the work in progress
                await _currentTune.Save(true);
            }

            Application.Current.MainPage = new MainPage();
        }

        void ValueUOM_SelectedIndexChanged(object sender, EventArgs e)
        {
            UpdateLabels();
        }

        async void TuneGears_Clicked(object sender, EventArgs e)
        {
            if (!await ValidateParams())
		        return;
		
            _currentTune.TuningMode = TuningModes.Gears;

            // gears - if user has entered gear user values and tune is done, skip right to results page
            if (_currentTune.HasUserValues_Gearing && _currentTune.TuningStep_Gearing == TuningSteps_Gearing.TuneComplete)
            {
                // if tune is done, edit tune page
                Application.Current.MainPage = new TuneResultsForm_Gears(_currentTune,
                                                  _currentTune.TuningStep_Gearing == TuningSteps_Gearing.TuneComplete ? TuneResultsForm_Gears.TuneState.CompletedTune :
                                                  _currentTune.TuningStep_Gearing == TuningSteps_Gearing.Step0_DataEntry ? TuneResultsForm_Gears.TuneState.BaseTune : 
                                                                                                                     TuneResultsForm_Gears.TuneState.BaseTune);
            }
            else
            {
                // no user values, gears recalc from diff ratio, so take the user to the gearing prompt
                _currentTune.TuningMode = TuningModes.Gears;
                // Starting or resuming an unfinished gear tune always restarts at the top-speed
                // step, and the step is saved before telemetry is gathered.
                _currentTune.TuningStep_Gearing = TuningSteps_Gearing.Step1_GearRatios;
                await _currentTune.Save(false);
                Application.Current.MainPage = new GatherTelemetryForm(_currentTune);

            }
        }

        async void TuneChassis_Clicked(object sender, EventArgs e)
        {
            if (!await ValidateParams())
		        return;
		
            _currentTune.TuningMode = TuningModes.Chassis;

            // chassis - if user has entered chassis user values and tune is not done yet, skip right to results page
            if( _currentTune.TuningStep_Chassis != TuningSteps_Chassis.DataEntry && _currentTune.HasUserValues_Chassis)
            {                
                // if tune is done, edit tune page; if its analysis is under way, the partial tune
                Application.Current.MainPage = new TuneResultsForm(_currentTune,
                                                  _currentTune.TuningStep_Chassis == TuningSteps_Chassis.TuneComplete ? TuneResultsForm.TuneState.CompletedTune :
                                                  _currentTune.TuningStep_Chassis == TuningSteps_Chassis.TrackAnalysis ? TuneResultsForm.TuneState.BaseTune : TuneResultsForm.TuneState.PartialTune);
            }
            else
            {
                // no user values, chassis recalc from base tune, so take the user to the chassis prompt
                _currentTune.TuningMode = TuningModes.Chassis;
                // Without chassis values, or at DataEntry, the chassis tune restarts from
                // TrackAnalysis and is saved before the results form opens.
                _currentTune.TuningStep_Chassis = TuningSteps_Chassis.TrackAnalysis;
                await _currentTune.Save(false);
                Application.Current.MainPage = new TuneResultsForm(_currentTune, TuneResultsForm.TuneState.BaseTune);
            }
        }

        void Button_Pressed(object sender, EventArgs e)
        {
            (sender as Button).BackgroundColor = Color.LightGoldenrodYellow;
        }

        void Button_Released(object sender, EventArgs e)
        {
            (sender as Button).BackgroundColor = Color.Transparent;
        }

        async void RestartChassis_Clicked(object sender, EventArgs e)
        {
            bool restart = await PopupManager.ShowAlert(this, "Restart Chassis Tune", 
                                      "Are you sure you want to restart your current chassis tune?", "Restart", "Cancel");

            if (restart)
            {
                // reset the base tune
                _currentTune.ResetChassisAnalysis();
                // The reset is saved before the page is rebuilt so the new page and stored tune
                // show the same restarted state.
                await _currentTune.Save(false);

                // re-create this page
                Application.Current.MainPage = new TuneMenuPage(_currentTune);
            }
        }

        async void RestartGears_Clicked(object sender, EventArgs e)
        {
            bool restart = await PopupManager.ShowAlert(this, "Restart Gearing", 
                                      "Are you sure you want to restart your current gear tune?", "Restart", "Cancel");

            if (restart)
            {
                // reset the base tune
                _currentTune.ResetGearingAnalysis();
                await _currentTune.Save(false);

                // re-create this page
                Application.Current.MainPage = new TuneMenuPage(_currentTune);
            }
        }

        #endregion
    }
}
