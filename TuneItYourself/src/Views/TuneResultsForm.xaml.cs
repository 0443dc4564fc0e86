/*
 * Shows a calculated chassis tune and lets the user adjust balance, differential, weather and aero
 * optimisation before moving on to analysis or back to the tune menu. The constructor copies the
 * stored user parameters into private fields, then hides sections and sets slider ranges and
 * button text from the drive type, the game and the TuneState. Each slider and picker handler
 * ignores unchanged values, pushes the new value into CurrentTune through its Apply method,
 * re-raises the Tune binding and calls UpdateLabels. The *Changed properties compare the private
 * fields with the stored UserParams, so they stay true until SaveUserSliderAdjustments writes the
 * fields back before navigation.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Rg.Plugins.Popup.Services;
using TuningEngine.Enums;
using TuningEngine.Tune;
using TuneItYourself.Models;
using TuneItYourself.Services;
using Xamarin.Essentials;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace TuneItYourself.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class TuneResultsForm : ContentPage
    {
        public string PageTitle { get; set; } = "Tune Summary";

        /// <summary>
        /// Shared tune whose UserParams hold the last saved values and whose Apply methods
        /// recalculate the shown Tune.
        /// </summary>
        private CurrentTune _currentTune;
        /// <summary>
        /// Live slider value; differs from UserParams.BalanceAdjustment only while an adjustment is
        /// unsaved.
        /// </summary>
        private int _balanceAdjustment;
        /// <summary>
        /// True from the first slider move until SaveUserSliderAdjustments copies the field into
        /// UserParams, or until the slider returns to the stored value.
        /// </summary>
        public bool BalanceAdjustmentChanged => _balanceAdjustment != _currentTune.UserParams.BalanceAdjustment;
        private int _differentialAdjustment;
        public bool DifferentialAdjustmentChanged => _differentialAdjustment != _currentTune.UserParams.DifferentialAdjustment;
        private int _weatherAdjustment;
        public bool WeatherAdjustmentChanged => _weatherAdjustment != _currentTune.UserParams.WeatherAdjustment;
        /// <summary>
        /// Fixed for the page's lifetime; UpdateLabels derives a temporary state from it instead of
        /// changing it.
        /// </summary>
        private TuneState _tuneState;

        /// <summary>
        /// Handlers raise PropertyChanged for this after every Apply call so the bound tune values
        /// refresh.
        /// </summary>
        public TuningEngine.Tune.Tune Tune => _currentTune.Tune;


        /// <summary>
        /// Defaults that the constructor narrows for drive type, aero and game; UpdateLabels later
        /// rewrites the springs hint flag.
        /// </summary>
        public TuneResultsVisibility TuneVisibility { get; set; } = new TuneResultsVisibility {
            Section_Aero = true,
            Section_Alignment_Camber = true,
            Section_Alignment_ToeAndCaster = true,
            Section_Alignment_SteeringFM8 = false, // By default, only the SteeringAngle from FM8 tune is active. 
            Section_AntiRollBars = true, 
            Section_Brakes = true, 
            Section_Damping = true, 
            Section_Differential_Front = true, 
            Section_Differential_Rear = true, 
            Section_Springs_RideHeight = true, 
            Section_Springs_Springs = true, 
            Section_Springs_Springs_UnableToUseHint = true, 
            Section_TyrePressures = true,
            Section_Geometry_RollCenterFront = true,
            Section_Geometry_RollCenterRear = true,
            Section_Geometry_AntiGeometryDive = true,
            Section_Geometry_AntiGeometrySquat = true,
        };

        /// <summary>
        /// Replaced by the stored value in the constructor before any handler can compare against
        /// it.
        /// </summary>
        private AeroOptimisations _aeroOptimisation = AeroOptimisations.Grip;
        public bool AeroOptimisationChanged => _aeroOptimisation != _currentTune.UserParams.AeroOptimisation;
        /// <summary>
        /// Read by the picker handler as the newly chosen value and compared against
        /// _aeroOptimisation.
        /// </summary>
        public AeroOptimisations UIAeroOptimisation { get; set; }

        /// <summary>
        /// Falls back to a new CurrentTune shown as a base tune.
        /// </summary>
        public TuneResultsForm() : this(new CurrentTune(), TuneState.BaseTune) { }

        public TuneResultsForm(CurrentTune currentTune, TuneState tuneState)
        {

            _currentTune = currentTune;

            _tuneState = tuneState;

            UIAeroOptimisation = _currentTune.UserParams.AeroOptimisation;

            DriveTypes driveType = _currentTune.UserParams.DriveType;
            // FWD hides the rear differential and RWD the front; any other drive type keeps both
            // sections.
            if (driveType == DriveTypes.FWD) TuneVisibility.Section_Differential_Rear = false;
            else if (driveType == DriveTypes.RWD) TuneVisibility.Section_Differential_Front = false;

            if (!_currentTune.UserParams.AdjustableAeroInstalled) TuneVisibility.Section_Aero = false;

            // FM8 turns on the steering section; every other game hides all four roll centre and
            // anti-geometry sections.
            if (_currentTune.UserParams.GameID == GameIDs.FM8) TuneVisibility.Section_Alignment_SteeringFM8 = true;
            // Roll centre and anti-geometry are FM8 tune values only.
            else TuneVisibility.Section_Geometry_RollCenterFront = TuneVisibility.Section_Geometry_RollCenterRear = TuneVisibility.Section_Geometry_AntiGeometryDive = TuneVisibility.Section_Geometry_AntiGeometrySquat = false;

            // The named controls used below are created by this call, so every line that touches
            // them must follow it.
            InitializeComponent();

            lblDebug.IsVisible = App.EnableDebugTrace;
            txtDebug.IsVisible = App.EnableDebugTrace;

            _balanceAdjustment = _currentTune.UserParams.BalanceAdjustment;
            // The field is set before the slider, so the ValueChanged this may raise rounds to the
            // same value and returns without applying anything.
            sliderBalance.Value = _balanceAdjustment;

            _differentialAdjustment = _currentTune.UserParams.DifferentialAdjustment;
            sliderDifferential.Value = _differentialAdjustment;

            // Weather setting determines whether slider is FM7 or FM8/FH4
            if (_currentTune.UserParams.GameID == GameIDs.FM7) {
                // FM7 offers just two positions, Dry and Wet.
                lblWeatherMin.Text = FormatWeatherAdjustment(FM7_Weather.Dry);
                lblWeatherMax.Text = FormatWeatherAdjustment(FM7_Weather.Wet);
                // Maximum is set before Value (set below) so a stored value of up to 3 is not
                // clamped by the XAML maximum, or a lower one, at the moment it is assigned.
                sliderWeather.Maximum = (int)FM7_Weather.Wet;
            }
            else if (_currentTune.UserParams.GameID == GameIDs.FM8) {
                lblWeatherMin.Text = FormatWeatherAdjustment(FM8_Weather.Dry);
                lblWeatherMax.Text = FormatWeatherAdjustment(FM8_Weather.Wet);
                sliderWeather.Maximum = (int)FM8_Weather.Wet;
            }
            else if (_currentTune.UserParams.GameID == GameIDs.FH5) {
                // FH5 labels read "Hot" at the Summer end and "Storm" at the Spring end through
                // the FH5 formatter.
                lblWeatherMin.Text = FormatWeatherAdjustment(FH5_Weather.Summer);
                lblWeatherMax.Text = FormatWeatherAdjustment(FH5_Weather.Spring);
                sliderWeather.Maximum = (int)FH5_Weather.Spring;
            }
            else {
                // FH4 and any game not matched above use the four FH4 seasons.
                lblWeatherMin.Text = FormatWeatherAdjustment(FH4_Weather.Summer);
                lblWeatherMax.Text = FormatWeatherAdjustment(FH4_Weather.Winter);
                sliderWeather.Maximum = (int)FH4_Weather.Winter;
            }

            _weatherAdjustment = _currentTune.UserParams.WeatherAdjustment;
            // Assigned after Maximum so the stored value fits the game's range; the field is set
            // first so the handler sees no change.
            sliderWeather.Value = _weatherAdjustment;

            // CanApplyBalanceAdjustment returns true, so the balance layout is always shown.
            layoutBalanceAdjustment.IsVisible = CanApplyBalanceAdjustment();

            _aeroOptimisation = _currentTune.UserParams.AeroOptimisation;
            // AeroOptimisation is only available on cars with adjustable aero parts installed
            lineAeroOptimisation.IsVisible = _currentTune.UserParams.AdjustableAeroInstalled;
            gridAeroOptimisation.IsVisible = _currentTune.UserParams.AdjustableAeroInstalled;

            // Partial chassis tunes label the analysis button with the next step; an unlisted step
            // gets the generic text.
            if (_tuneState == TuneState.PartialTune && currentTune.TuningMode == TuningModes.Chassis) {
                // Step until the user is due to visit BrakeAdjustmentCalibrationPage or TuneCompletedPage
                if (currentTune.TuningStep_Chassis == TuningSteps_Chassis.TuneComplete ||
                   currentTune.TuningStep_Chassis == TuningSteps_Chassis.TrackAnalysis) {
                    btnVehicleAnalysis.Text = "Start Track Analysis";
                }
                else if (currentTune.TuningStep_Chassis == TuningSteps_Chassis.Suspension) {
                    btnVehicleAnalysis.Text = "Start Suspension Analysis";
                }
                else if (currentTune.TuningStep_Chassis == TuningSteps_Chassis.Brakes) {
                    btnVehicleAnalysis.Text = "Start Brake Analysis";
                }
                else if (currentTune.TuningStep_Chassis == TuningSteps_Chassis.RideHeight) {
                    btnVehicleAnalysis.Text = "Start Ride Height Analysis";
                }
                else {
                    btnVehicleAnalysis.Text = "Start Vehicle Analysis";
                }
            }
            else if (_tuneState == TuneState.BaseTune) {
                // CompletedTune keeps the XAML button text; UpdateLabels hides that button unless
                // a balance, differential or aero change makes the state PartialTune.
                PageTitle = "Base Tune";
                btnVehicleAnalysis.Text = "Start Track Analysis";
            }

            // Set after the visibility flags are final so the first binding pass reads them.
            BindingContext = this;

            // Lists every enum value; the preselection can raise SelectedIndexChanged, which
            // returns early because UIAeroOptimisation and _aeroOptimisation both hold the stored
            // value.
            valueAeroOptimisation.ItemsSource = Enum.GetValues(typeof(AeroOptimisations));
            valueAeroOptimisation.SelectedItem = _currentTune.UserParams.AeroOptimisation;

            UpdateLabels();

            // Shown only when debug tracing is on; a missing calculator yields an empty string.
            txtDebug.Text = _currentTune?.ChassisCalculator?.ToString() ?? "";
        }

        /// <summary>
        /// Runs on each appearance, so base and completed tunes show their info popup every time;
        /// partial tunes show none.
        /// </summary>
        protected override void OnAppearing()
        {
            base.OnAppearing();

            if (_tuneState == TuneState.BaseTune) {
                PopupManager.BeginShowPopup(this, PopupManager.CustomPopup.BaseTuneInfo);
            }
            else if (_tuneState == TuneState.CompletedTune) {
                PopupManager.BeginShowPopup(this, PopupManager.CustomPopup.ChassisTuneCompletedInfo);
            }

        }
        private bool CanApplyBalanceAdjustment()
        {
            return true;
        }

        /// <summary>
        /// Positive values get a sign: 3 gives "+3", 0 gives "0", -2 gives "-2". Also used for the
        /// differential value.
        /// </summary>
        private string FormatBalanceAdjustment(int value)
        {
            if (value > 0)
                return "+" + value.ToString();
            else
                return value.ToString();
        }
        /// <summary>
        /// Each weather overload names the listed values and falls back to the enum name for
        /// anything else.
        /// </summary>
        private string FormatWeatherAdjustment(FM7_Weather value)
        {
            switch (value) {
                case FM7_Weather.Dry: return "Dry";
                case FM7_Weather.Wet: return "Wet";
                default: return value.ToString();
            }
        }
        private string FormatWeatherAdjustment(FM8_Weather value)
        {
            switch (value) {
                case FM8_Weather.Dry: return "Dry";
                case FM8_Weather.Wet: return "Wet";
                default: return value.ToString();
            }
        }

        private string FormatWeatherAdjustment(FH4_Weather value)
        {
            switch (value) {
                case FH4_Weather.Summer: return "Summer";
                case FH4_Weather.Autumn: return "Autumn";
                case FH4_Weather.Winter: return "Winter";
                case FH4_Weather.Spring: return "Spring";
                default: return value.ToString();
            }
        }
        /// <summary>
        /// FH5 reuses the season members but shows weather words, for example Autumn as "Wet".
        /// </summary>
        private string FormatWeatherAdjustment(FH5_Weather value)
        {
            switch (value) {
                case FH5_Weather.Summer: return "Hot";
                case FH5_Weather.Autumn: return "Wet";
                case FH5_Weather.Winter: return "Dry";
                case FH5_Weather.Spring: return "Storm";
                default: return value.ToString();
            }
        }

        /// <summary>
        /// Re-derives titles, header, button visibility and value labels from the current fields;
        /// run on the main thread because it writes controls and PageTitle. Example: on a completed
        /// tune, moving balance from 0 to +2 makes BalanceAdjustmentChanged true, so the temporary
        /// state is PartialTune. The title becomes "(In Progress) Tune Summary", Back, Unable to
        /// use and analysis reappear, and the retest label shows. Moving back to 0 restores the
        /// completed view. Weather changes do not affect the temporary state.
        /// </summary>
        private void UpdateLabels()
        {
            Xamarin.Forms.Device.BeginInvokeOnMainThread(() => {
                // Derives a temporary TuneState value that can be different to the original _tuneState when BalanceAdjustmentApplied is set (but CompletedTune hasn't yet been overwritten).
                TuneState tempTuneState = (_tuneState != TuneState.BaseTune) && 
                    (BalanceAdjustmentChanged || DifferentialAdjustmentChanged || AeroOptimisationChanged) ? 
                    TuneState.PartialTune : _tuneState;

                if (tempTuneState == TuneState.BaseTune)
                    PageTitle = "Base Tune Summary";
                else if (tempTuneState == TuneState.PartialTune)
                {
                    PageTitle = "(In Progress) Tune Summary";
                }
                else if (tempTuneState == TuneState.CompletedTune)
                {
                    PageTitle = "Completed Tune Summary";
                }
                else PageTitle = "Tune Summary";

                // Uses the temporary TuneState, so the message can change when the Balance Adjustment slider is moved.
                if (tempTuneState == TuneState.CompletedTune) {
                    lblHeader.Text = "The optimal chassis tune values have been calculated as";
                }
                else {
                    lblHeader.Text = "Please adjust the following components";
                }

                // Page is restricted while tuning in progress
                btnUnableToUse.IsVisible = tempTuneState != TuneState.CompletedTune;            // Hide "Unable to use adjustment" button at end of tuning
                btnSaveTune.IsVisible = tempTuneState != TuneState.BaseTune;                    // Hide "Save Tune" button when Base Tune loaded
                btnBack.IsVisible = tempTuneState != TuneState.CompletedTune;                   // Hide "Back" button at end of tuning
                btnVehicleAnalysis.IsVisible = tempTuneState != TuneState.CompletedTune;        // Hide "Start analysis" button at end of tuning

                // Hide "Unable to adjust" hint if tuning is completed
                TuneVisibility.Section_Springs_Springs_UnableToUseHint = btnUnableToUse.IsVisible;

                // The text is set only here and never set back.
                if (tempTuneState == TuneState.CompletedTune)
                {
                    // If Balance is changed at the Completion page, the TuneState value is subsequently "Saved" to CompletedTune.
                    // The button is now changed to "Done" for this reason.
                    btnSaveTune.Text = "Done";
                }

                lblBalanceValue.Text = FormatBalanceAdjustment(_balanceAdjustment);
                lblDifferentialValue.Text = FormatBalanceAdjustment(_differentialAdjustment);
                // Picks the formatter from App.GameInterface; FM7 and any unmatched game use the
                // FM7 formatter.
                lblWeatherValue.Text = App.GameInterface == GameIDs.FH4
                    ? FormatWeatherAdjustment((FH4_Weather)_weatherAdjustment)
                    : App.GameInterface == GameIDs.FH5
                        ? FormatWeatherAdjustment((FH5_Weather)_weatherAdjustment)
                        : App.GameInterface == GameIDs.FM8 ? FormatWeatherAdjustment((FM8_Weather)_weatherAdjustment) : FormatWeatherAdjustment((FM7_Weather)_weatherAdjustment);
                // Compares against the original _tuneState, so retest warnings appear only on
                // pages opened as completed tunes.
                lblBalanceRetestRequired.IsVisible = (BalanceAdjustmentChanged || DifferentialAdjustmentChanged) && _tuneState == TuneState.CompletedTune;
                lblAeroRetestRequired.IsVisible = AeroOptimisationChanged && _tuneState == TuneState.CompletedTune;

                // The hint flag changed inside the same object, so the whole property is re-raised
                // for bindings to re-read it.
                OnPropertyChanged(nameof(TuneVisibility));
            });
        }

        /// <summary>
        /// Always returns true, so the hardware back press is consumed; when Back is hidden it does
        /// nothing.
        /// </summary>
        protected override bool OnBackButtonPressed()
        {
            // If "Back" is visible, use it to return to the Tune Menu.
            // "Back" is hidden at the Completion page so there's no need to double-check this point.
            if (btnBack.IsVisible)
                Back_Clicked(this, EventArgs.Empty);

            return true;
        }

        /// <summary>
        /// Writes only the fields that differ from UserParams, then saves whether or not anything
        /// changed.
        /// </summary>
        private async Task SaveUserSliderAdjustments()
        {
            if (BalanceAdjustmentChanged || DifferentialAdjustmentChanged || AeroOptimisationChanged)
            {
                // After these writes the matching *Changed properties read false.
                if (BalanceAdjustmentChanged)
                    _currentTune.UserParams.BalanceAdjustment = _balanceAdjustment;

                if (DifferentialAdjustmentChanged)
                    _currentTune.UserParams.DifferentialAdjustment = _differentialAdjustment;

                if (AeroOptimisationChanged)
                    _currentTune.UserParams.AeroOptimisation = _aeroOptimisation;        // Read this value from _aeroOptimisation

                // Discard future tuning progress once the user adjusts Balance/Differential/Aero at VehicleAnalysisCompletionPage
                if (_currentTune.TuningStep_Chassis == TuningSteps_Chassis.Suspension 
                    || _currentTune.TuningStep_Chassis == TuningSteps_Chassis.Brakes)
                        _currentTune.TuningStep_Chassis = TuningSteps_Chassis.Suspension;

            }

            // Weather sliders are separate, Save() is to update WeatherAdjustment
            if (WeatherAdjustmentChanged)
                _currentTune.UserParams.WeatherAdjustment = _weatherAdjustment;

            // Awaited by both navigation handlers so the next page receives saved parameters.
            await _currentTune.Save(false);
        }

        /// <summary>
        /// Saving finishes before MainPage is replaced, so GatherTelemetryForm starts from the
        /// updated UserParams.
        /// </summary>
        private async void VehicleAnalysis_Clicked(object sender, EventArgs e)
        {
            await SaveUserSliderAdjustments();

            Xamarin.Forms.Application.Current.MainPage =
                new GatherTelemetryForm(_currentTune);
        }

        private async void SaveTune_Clicked(object sender, EventArgs e)
        {
            await SaveUserSliderAdjustments();

            Xamarin.Forms.Application.Current.MainPage =
                new TuneMenuPage(_currentTune);
        }

        /// <summary>
        /// Does not call SaveUserSliderAdjustments, so unsaved slider fields are not copied into
        /// UserParams before the tune menu opens.
        /// </summary>
        private void Back_Clicked(object sender, EventArgs e)
        {
            Xamarin.Forms.Application.Current.MainPage = new TuneMenuPage(_currentTune);
        }

        private async void BtnUnableToUse_Clicked(object sender, EventArgs e)
        {
            // When the error handler reports a change, the Tune binding is refreshed and the page
            // scrolls to the top.
            var changed = await _currentTune?.HandleError_UnableToUseResults(this);
            if (changed)
            {
                OnPropertyChanged(nameof(Tune));
                // Scroll back to the start of the page, so that balance etc sliders are visible.
                await scrollView.ScrollToAsync(0.0, 0.0, true);
            }
        }

        private void BalanceSlider_ValueChanged(object sender, ValueChangedEventArgs args)
        {
            // Math.Round uses banker's rounding, so 1.6 gives 2 and 2.5 gives 2.
            int value = (int)Math.Round(args.NewValue);

            // Stops the re-entrant ValueChanged raised by the assignment below, which arrives with
            // the already stored integer.
            if (value == _balanceAdjustment) return;

            _balanceAdjustment = value;
            // Snaps the thumb to the whole number that was applied.
            sliderBalance.Value = _balanceAdjustment;

            _currentTune.ApplyBalanceAdjustmentChange(_balanceAdjustment);

            OnPropertyChanged(nameof(Tune));

            UpdateLabels();
        }

        private void DifferentialSlider_ValueChanged(object sender, ValueChangedEventArgs args)
        {
            int value = (int)Math.Round(args.NewValue);

            if (value == _differentialAdjustment) return;

            _differentialAdjustment = value;
            sliderDifferential.Value = _differentialAdjustment;

            _currentTune.ApplyDifferentialAdjustmentChange(_differentialAdjustment);

            OnPropertyChanged(nameof(Tune));

            UpdateLabels();
        }

        private void WeatherSlider_ValueChanged(object sender, ValueChangedEventArgs args)
        {
            // Weather steps are whole enum values; a drag that rounds back to the current value
            // just snaps the thumb back.
            int value = (int)Math.Round(args.NewValue);
            if (value == _weatherAdjustment)
            {
                if (sliderWeather.Value != value) {
                    // User clicked inbetween the max/min, perform a drag back to the previous value
                    sliderWeather.Value = value;
                }
                return;
            }

            // For FM7 and FM8 any raw value of 1 or more becomes Wet and anything below becomes
            // Dry; FH4 and FH5 keep the rounded value.
            if (_currentTune.UserParams.GameID == GameIDs.FM7) {
                if (args.NewValue >= 1) {
                    value = (int)(FM7_Weather.Wet);
                }
                else {
                    value = (int)(FM7_Weather.Dry);
                }
            }
            else if (_currentTune.UserParams.GameID == GameIDs.FM8) {
                if (args.NewValue >= 1) {
                    value = (int)(FM8_Weather.Wet);
                }
                else {
                    value = (int)(FM8_Weather.Dry);
                }
            }

            sliderWeather.Value = value;
            _weatherAdjustment = value;

            _currentTune.ApplyWeatherAdjustmentChange(_weatherAdjustment);

            OnPropertyChanged(nameof(Tune));

            UpdateLabels();
        }

        // Apply Picker changed to _aeroOptimisation value
        private void ValueAeroOptimisation_SelectedIndexChanged(object sender, EventArgs e)
        {

            // Returns when the picker holds the already applied value, including the preselection
            // made by the constructor.
            if (UIAeroOptimisation == _aeroOptimisation)
            {
                return;
            }

            _aeroOptimisation = UIAeroOptimisation;

            // Only the field and the recalculated tune change here; UserParams is written by
            // SaveUserSliderAdjustments.
            _currentTune.ApplyAeroOptimisationChange(_aeroOptimisation);

            OnPropertyChanged(nameof(Tune));

            UpdateLabels();
        }

        /// <summary>
        /// Page mode passed in by the caller; UpdateLabels can show a completed tune as PartialTune
        /// while balance, differential or aero is unsaved.
        /// </summary>
        public enum TuneState
        {
            BaseTune = 0,
            PartialTune = 1,
            CompletedTune = 2,
        }
    }
}
