/*
 * Shows the gear ratios and top-speed figures for the current tune, and lets the user change the
 * target gear count and the target top-speed adjustment. The constructor picks the page title,
 * which buttons show and the slider range from the tune's gearing step, the TuneState passed in
 * and the unit system. It then makes the page its own binding context. Each change to the gear
 * picker or the slider writes into the shared UserParams, asks GearCalculator to recompute through
 * UpdateTargets, and then calls UpdateLabels to copy the new ratios into the bound properties. The
 * buttons save the tune where needed and replace App.Current.MainPage rather than pushing onto a
 * navigation stack.
 */
using System;
using System.Linq;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

using TuningEngine.Enums;
using TuningEngine.Tune.Gearing;
using TuneItYourself.Services;
using TuneItYourself.Models;

namespace TuneItYourself.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class TuneResultsForm_Gears : ContentPage
    {
        #region Properties
        public string PageTitle { get { return _pageTitle; } set { _pageTitle = value; } }
        /// <summary>
        /// Both getters read through _currentTune on each access, so UserValues and GearCalculator
        /// always follow the objects the current tune holds.
        /// </summary>
        public UserParams UserValues { get { return _currentTune.UserParams; } }
        public GearCalculator GearCalculator { get { return _currentTune.GearCalculator; } }
        #endregion

        #region Private Fields
        private string _pageTitle = "Gear Tuning Summary";
        private decimal _finalDrive;
        private decimal _ratio1st;
        private decimal _ratio2nd;
        private decimal _ratio3rd;
        private decimal _ratio4th;
        private decimal _ratio5th;
        private decimal _ratio6th;
        private decimal _ratio7th;
        private decimal _ratio8th;
        private decimal _ratio9th;
        private decimal _ratio10th;
        private decimal _topSpeedAchieved;
        #endregion

        #region Public Props for Binding
        /// <summary>
        /// Each setter raises OnPropertyChanged, so XAML bound to these names refreshes when
        /// UpdateLabels assigns new values; BindingContext is set to this page in the constructor.
        /// </summary>
        public decimal Ratio_FinalDrive { get { return _finalDrive; } set { _finalDrive = value; OnPropertyChanged(nameof(Ratio_FinalDrive)); } }
        public decimal Ratio_1st { get { return _ratio1st; } set { _ratio1st = value; OnPropertyChanged(nameof(Ratio_1st)); } }
        public decimal Ratio_2nd { get { return _ratio2nd; } set { _ratio2nd = value; OnPropertyChanged(nameof(Ratio_2nd)); } }
        public decimal Ratio_3rd { get { return _ratio3rd; } set { _ratio3rd = value; OnPropertyChanged(nameof(Ratio_3rd)); } }
        public decimal Ratio_4th { get { return _ratio4th; } set { _ratio4th = value; OnPropertyChanged(nameof(Ratio_4th)); } }
        public decimal Ratio_5th { get { return _ratio5th; } set { _ratio5th = value; OnPropertyChanged(nameof(Ratio_5th)); } }
        public decimal Ratio_6th { get { return _ratio6th; } set { _ratio6th = value; OnPropertyChanged(nameof(Ratio_6th)); } }
        public decimal Ratio_7th { get { return _ratio7th; } set { _ratio7th = value; OnPropertyChanged(nameof(Ratio_7th)); } }
        public decimal Ratio_8th { get { return _ratio8th; } set { _ratio8th = value; OnPropertyChanged(nameof(Ratio_8th)); } }
        public decimal Ratio_9th { get { return _ratio9th; } set { _ratio9th = value; OnPropertyChanged(nameof(Ratio_9th)); } }
        public decimal Ratio_10th { get { return _ratio10th; } set { _ratio10th = value; OnPropertyChanged(nameof(Ratio_10th)); } }
        public decimal TopSpeedAchieved { get { return _topSpeedAchieved; } set { _topSpeedAchieved = value; OnPropertyChanged(nameof(TopSpeedAchieved)); } }
        #endregion

        /// <summary>
        /// Only CompletedTune changes the layout on its own; BaseTune and PartialTune differ only
        /// in the analysis button's text.
        /// </summary>
        public enum TuneState
        {
            BaseTune,
            PartialTune,
            CompletedTune
        }
        #region Constructor

        /// <summary>
        /// Builds a page over a fresh CurrentTune, treated as a base tune.
        /// </summary>
        public TuneResultsForm_Gears() : this(new CurrentTune(), TuneState.BaseTune) { }

        /// <summary>
        /// The tune every handler reads and saves; it is also handed to the next page on
        /// navigation.
        /// </summary>
        private CurrentTune _currentTune;
        public TuneResultsForm_Gears(CurrentTune currentTune, TuneState tuneState)
        {
            _currentTune = currentTune;
            if (_currentTune.TuningStep_Gearing == TuningSteps_Gearing.TuneComplete)
            {
                PageTitle = "Completed Tune Summary";
            }
            else
            {
                PageTitle = "(In Progress) Tune Summary";
            }
            // Must run before any named control (lblDebug, the buttons, the slider, gridRatios) is
            // touched, because those fields are only assigned here.
            InitializeComponent();
            lblDebug.IsVisible = App.EnableDebugTrace;
            txtDebug.IsVisible = App.EnableDebugTrace;
            if (tuneState == TuneState.CompletedTune)
            {
                // existing tune - results
                lblGearValues.Text = "The optimal gear ratio's are";
                btnSaveTune.IsVisible = false;
                btnOverrideTargetSpeed.IsVisible = false;
                btnVehicleAnalysis.IsVisible = false;
                btnBack.IsVisible = true;
            }
            else if (_currentTune.TuningStep_Gearing == TuningSteps_Gearing.TuneComplete)
            {
                // at gearing step of the tune, after optimisation
                lblGearValues.Text = "The optimal gear ratio's are";
                btnBack.IsVisible = false;
                btnOverrideTargetSpeed.IsVisible = false;
                btnVehicleAnalysis.IsVisible = false;
                btnSaveTune.IsVisible = true;
            }
            else
            {
                // in the middle of tuning engine
                lblGearValues.Text = "Please adjust your gear ratio's to";
                btnBack.IsVisible = false;
                btnSaveTune.IsVisible = true;
                // The override button appears only after at least three gearing runs; with a run
                // count of 2 it stays hidden.
                btnOverrideTargetSpeed.IsVisible = (_currentTune.UserParams.GearTuningRunCount >= 3);
                btnVehicleAnalysis.IsVisible = true;
                // Only this in-progress branch uses the BaseTune/PartialTune distinction.
                btnVehicleAnalysis.Text = (tuneState == TuneState.BaseTune ? "Start Gearing Analysis" : "Continue Gearing Analysis");
            }
            if (_currentTune.UserParams.Units == Units.Imperial)
            {
                lblTargetTopspeedAdjustment.Text = "Target Speed Adjustment (mph)";
                // The slider range depends on units, ±50 mph or ±80 km/h.
                sliderTargetSpeedAdjustment.Minimum = -50;
                sliderTargetSpeedAdjustment.Maximum = 50;
            }
            else // Metric
            {
                lblTargetTopspeedAdjustment.Text = "Target Speed Adjustment (km/h)";
                sliderTargetSpeedAdjustment.Minimum = -80;
                sliderTargetSpeedAdjustment.Maximum = 80;
            }
            // Clamps the stored adjustment into the slider range, so the slider and UserParams
            // agree; with Imperial units, a stored 70 becomes 50, and a stored -90 becomes -50.
            if (UserValues.TargetTopSpeedAdjustment < sliderTargetSpeedAdjustment.Minimum)
            {
                UserValues.TargetTopSpeedAdjustment = (int)sliderTargetSpeedAdjustment.Minimum;
            }
            if (UserValues.TargetTopSpeedAdjustment > sliderTargetSpeedAdjustment.Maximum)
            {
                UserValues.TargetTopSpeedAdjustment = (int)sliderTargetSpeedAdjustment.Maximum;
            }
            sliderTargetSpeedAdjustment.Value = UserValues.TargetTopSpeedAdjustment;
            // The override panel is shown for a reopened completed tune and for a tune whose
            // gearing step has reached TuneComplete.
            if (tuneState == TuneState.CompletedTune || _currentTune.TuningStep_Gearing == TuningSteps_Gearing.TuneComplete)
            {
                // allow changing target speed from here on existing tune, and on partially completed one once gearing process complete
                layoutOverrideTargetSpeed.IsVisible = true;
            }
            BindingContext = this;
            // Only known gear counts up to the vehicle's NumGears are offered. If TargetNumGears is not
            // in that list, nothing is selected and the change handler ignores it.
            valueTargetNumGears.ItemsSource = Enum.GetValues(typeof(FM7_Gears)).Cast<FM7_Gears>().Where(g => g != FM7_Gears.Unknown && g <= _currentTune.UserParams.NumGears).ToList();
            // Set after ItemsSource so the selection can match an item in the filtered list.
            valueTargetNumGears.SelectedItem = _currentTune.UserParams.TargetNumGears;
            // Fills the ratio properties and labels once, before the page first appears.
            UpdateLabels();
        }
        #endregion
        #region Page Event Overrides
        /// <summary>
        /// On an invalid calculation, shows the full exception when detailed exceptions are on and
        /// only its message otherwise, then the debug trace if enabled, and then switches to the
        /// tune menu. The completed-gearing popup check still runs after that.
        /// </summary>
        protected override async void OnAppearing()
        {
            base.OnAppearing();
            if (!GearCalculator.Valid)
            {
                if (App.EnableDetailedExceptions)
                {
                    await PopupManager.ShowAlert(this, "Error", "Oops, something went wrong with the calculations! Exception: " + (GearCalculator.LastException?.ToString() ?? "Unknown Error!"), "Ok");
                }
                else
                {
                    await PopupManager.ShowAlert(this, "Error", "Oops, something went wrong with the calculations, please try again.\r\n\r\nError: " + (GearCalculator.LastException?.Message ?? "Unknown Error!"), "Ok");
                }
                if (App.EnableDebugTrace)
                {
                    await PopupManager.ShowAlert(this, "Debug Trace", GearCalculator.ToDebugString(), "Ok");
                }
                // back to tune menu
                Back_Clicked(btnBack, new EventArgs());
            }
            // BeginShowPopup is not awaited, so OnAppearing returns while the popup is showing.
            if (_currentTune.TuningStep_Gearing == TuningSteps_Gearing.TuneComplete)
            {
                PopupManager.BeginShowPopup(this, PopupManager.CustomPopup.GearTuningOptimisedInfo);
            }
        }


        protected override void OnDisappearing()
        {
            base.OnDisappearing();
        }
        /// <summary>
        /// Always returns true, so the platform back action is consumed. It leads to the tune menu
        /// only when the page's own Back button is visible.
        /// </summary>
        protected override bool OnBackButtonPressed()
        {
            if (btnBack.IsVisible)
            {
                Back_Clicked(this, EventArgs.Empty);
            }
            return true;
        }
        #endregion

        #region Helper Methods
        /// <summary>
        /// Collapses ratio rows above the target gear count, copies every ratio from GearCalculator
        /// into the bound properties, and rebuilds the speed and debug texts; it is called after
        /// every target change.
        /// </summary>
        private void UpdateLabels()
        {
            // first hide unused gear ratio's
            for (int gear = gridRatios.RowDefinitions.Count; gear >= 4; gear--)
            {
                // Row index gear-1 stays visible only while it is no greater than
                // (int)TargetNumGears, and rows 0 to 2 are never touched. With 12 rows and a value
                // of 6, rows 3 to 6 get row 0's height and rows 7 to 11 collapse to zero height.
                if (gear - 1 > (int)_currentTune.UserParams.TargetNumGears)
                {
                    gridRatios.RowDefinitions[gear - 1].Height = new GridLength(0);
                }
                else
                {
                    gridRatios.RowDefinitions[gear - 1].Height = gridRatios.RowDefinitions[0].Height;
                }
            }
            // Update ratio labels
            Ratio_FinalDrive = GearCalculator.Ratio_FinalDrive;
            Ratio_1st = GearCalculator.Ratio_1st;
            Ratio_2nd = GearCalculator.Ratio_2nd;
            Ratio_3rd = GearCalculator.Ratio_3rd;
            Ratio_4th = GearCalculator.Ratio_4th;
            Ratio_5th = GearCalculator.Ratio_5th;
            Ratio_6th = GearCalculator.Ratio_6th;
            Ratio_7th = GearCalculator.Ratio_7th;
            Ratio_8th = GearCalculator.Ratio_8th;
            Ratio_9th = GearCalculator.Ratio_9th;
            Ratio_10th = GearCalculator.Ratio_10th;
            // A single unit string is used for both the achieved-speed label and the adjustment
            // label.
            var unit = (_currentTune.UserParams.Units == Units.Imperial ? "mph" : "km/h");
            lblTopSpeedAchieved.Text = string.Format("{0} {1} @ {2} RPM", _currentTune.UserParams.ActualTopSpeed, unit, _currentTune.UserParams.ActualTopSpeedRPM);
            // Only positive adjustments get an explicit "+"; zero prints as "0", and negatives
            // carry their own "-", for example "(-10 km/h)".
            lblTargetTopspeedAdjustment.Text = string.Format("Target Speed Adjustment ({0}{1} {2})", (UserValues.TargetTopSpeedAdjustment > 0 ? "+" : ""), UserValues.TargetTopSpeedAdjustment, unit);
            // Combines the calculator's own trace with the actual and best run values from
            // UserParams for the debug text box, which is visible only when debug trace is
            // enabled.
            txtDebug.Text = GearCalculator.ToDebugString()
                + "\r\nSupposed Max RPM: " + _currentTune.UserParams.MaxRPM
                + "\r\nActual Peak RPM: " + _currentTune.UserParams.ActualPeakRPM
                + "\r\nActual Top Gear: " + _currentTune.UserParams.ActualTopGear
                + "\r\nActual Top Speed: " + _currentTune.UserParams.ActualTopSpeed
                + "\r\nActual Top Speed RPM: " + _currentTune.UserParams.ActualTopSpeedRPM
                + "\r\nActual Top Speed On Limiter (ms): " + _currentTune.UserParams.ActualTargetGearOnLimiterMS
                + "\r\n"
                + "\r\nBest Peak RPM: " + _currentTune.UserParams.BestPeakRPM
                + "\r\nBest Target Num Gears: " + _currentTune.UserParams.BestTargetNumGears
                + "\r\nBest Target Topspeed: " + _currentTune.UserParams.BestTargetTopSpeed
                + "\r\nBest Target Topspeed RPM: " + _currentTune.UserParams.BestTargetTopSpeedRPM
                + "\r\nBest Top Gear: " + _currentTune.UserParams.BestTopGear
                + "\r\nBest Top Speed: " + _currentTune.UserParams.BestTopSpeed
                + "\r\nBest Top Speed RPM: " + _currentTune.UserParams.BestTopSpeedRPM
                + "\r\n";
        }

        /// <summary>
        /// Saves before replacing the page, so the telemetry page starts from the stored tune.
        /// </summary>
        private async void TestTune_Clicked(object sender, EventArgs e)
        {
            await _currentTune.Save(false);
            App.Current.MainPage = new GatherTelemetryForm(_currentTune);
        }

        /// <summary>
        /// Saves, then returns to the tune menu with the same tune object.
        /// </summary>
        private async void SaveTune_Clicked(object sender, EventArgs e)
        {
            await _currentTune.Save(false);
            App.Current.MainPage = new TuneMenuPage(_currentTune);
        }

        /// <summary>
        /// Leaves without saving; changes already written into UserParams stay on the in-memory
        /// tune passed to the menu.
        /// </summary>
        private void Back_Clicked(object sender, EventArgs e)
        {
            App.Current.MainPage = new TuneMenuPage(_currentTune);
        }

        /// <summary>
        /// Stores the picked gear count and recomputes with the adjusted target speed, so the
        /// ratios and the visible rows follow the choice.
        /// </summary>
        private void ValueTargetNumGears_SelectedIndexChanged(object sender, EventArgs e)
        {
            // A null selection occurs when TargetNumGears is not in the filtered list, or when the
            // picker is cleared.
            if (valueTargetNumGears.SelectedItem == null)
            {
                // ignore changes
                return;
            }
            _currentTune.UserParams.TargetNumGears = (FM7_Gears)valueTargetNumGears.SelectedItem;
            // The speed target is the base target plus the slider adjustment; for example, 180 +
            // (-10) makes the calculator aim for 170, at the unchanged target RPM.
            GearCalculator.UpdateTargets((byte)_currentTune.UserParams.TargetNumGears, _currentTune.UserParams.TargetTopSpeed + _currentTune.UserParams.TargetTopSpeedAdjustment, _currentTune.UserParams.TargetTopSpeedRPM);
            UpdateLabels();
        }

        /// <summary>
        /// Forces the gearing step to complete, so the reopened page takes its completed-tune
        /// layout and title.
        /// </summary>
        private async void OverrideTargetSpeed_Clicked(object sender, EventArgs e)
        {
            _currentTune.TuningStep_Gearing = TuningSteps_Gearing.TuneComplete;
            // The best recorded results are applied only when a best target top speed above zero
            // exists; otherwise the current ratios are kept as final.
            if (_currentTune.UserParams.BestTargetTopSpeed > 0)
            {
                _currentTune.UpdateGearingFinaliseFromBest();
            }
            await _currentTune.Save(false);
            App.Current.MainPage = new TuneResultsForm_Gears(_currentTune, TuneState.CompletedTune);
        }

        private void TargetSpeedAdjustmentSlider_ValueChanged(object sender, ValueChangedEventArgs e)
        {
            // Compares the values truncated to integers, so moving from 12.3 to 12.8 is ignored,
            // while moving from 12.8 to 13.1 stores 13. Casting truncates toward zero, so -0.6
            // becomes 0.
            if ((int)e.OldValue == (int)e.NewValue)
            {
                // ignore
                return;
            }
            _currentTune.UserParams.TargetTopSpeedAdjustment = (int)e.NewValue;
            // Uses the same target formula as the gear picker handler, so both controls feed
            // UpdateTargets the same way.
            GearCalculator.UpdateTargets((byte)_currentTune.UserParams.TargetNumGears, _currentTune.UserParams.TargetTopSpeed + _currentTune.UserParams.TargetTopSpeedAdjustment, _currentTune.UserParams.TargetTopSpeedRPM);
            UpdateLabels();
        }
        #endregion
    }
}
