/*
 * Shows the braking stage of a chassis tune. It takes the current recommendations from the tune's
 * chassis calculator, shows the tune's brake pressure and balance through bindings to the page
 * itself, and lets the user record new telemetry or move on. The constructor picks which labels
 * and grid are visible from the recommendation flags, then binds and fills the values on the main
 * thread. NextStep_Clicked advances the tune's chassis step, saves, recalculates recommendations
 * from the last tuning result and replaces Application.Current.MainPage with the form for the new
 * step.
 */
using System;
using TuneItYourself.Models;
using TuneItYourself.Services;
using TuningEngine;
using TuningEngine.Enums;
using TuningEngine.Tune;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace TuneItYourself.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class RecommendationsForm_Braking : ContentPage
    {
        /// <summary>
        /// Tune being worked on. It is null when the page is built through the parameterless
        /// constructor, which is why the constructor reads it only through null-conditional access.
        /// </summary>
        private CurrentTune _currentTune;
        /// <summary>
        /// True when the page opens right after recommendations were applied automatically. In that
        /// case the braking grid is hidden and OnAppearing either moves straight to telemetry or
        /// shows an info popup.
        /// </summary>
        private bool _bInitialRecommendation;

        /// <summary>
        /// Holds the calculator's current recommendations, or an empty instance when there is no
        /// tune or calculator, so the flag checks below always have an object to read.
        /// </summary>
        public TuningEngine.Recommendations Recommendations { get; set; }
        public Tune Tune { get { return _currentTune.Tune; } }

        #region Bindings
        public string PageTitle { get; set; } = "Recommendations";

        /// <summary>
        /// Only the brakes section starts enabled. The constructor then lets the current tune
        /// switch on the sections whose values it changed.
        /// </summary>
        public TuneResultsVisibility TuneVisibility { get; set; } = new TuneResultsVisibility()
        {
            Section_Aero = false,
            Section_Alignment_Camber = false,
            Section_Alignment_ToeAndCaster = false,
            Section_Alignment_SteeringFM8 = false,
            Section_AntiRollBars = false,
            Section_Brakes = true,
            Section_Damping = false,
            Section_Differential_Front = false,
            Section_Differential_Rear = false,
            Section_Springs_RideHeight = false,
            Section_Springs_Springs = false,
            Section_Springs_Springs_UnableToUseHint = false,
            Section_TyrePressures = false,
            Section_Geometry_AntiGeometryDive = false,
            Section_Geometry_AntiGeometrySquat = false,
            Section_Geometry_RollCenterFront = false,
            Section_Geometry_RollCenterRear = false
        };

        private decimal _brakePressure;
        public decimal Braking_Pressure
        {
            get
            {
                return _brakePressure;
            }
            set
            {
                _brakePressure = value;
                // The change notification refreshes the bound control, because the page is its own
                // BindingContext and has no separate view model.
                OnPropertyChanged("Braking_Pressure");
            }
        }

        private decimal _brakeBias;
        public decimal Braking_Balance
        {
            get
            {
                return _brakeBias;
            }
            set
            {
                _brakeBias = value;
                OnPropertyChanged("Braking_Balance");
            }
        }

        private string _assessment;
        public string Braking_AssessmentString
        {
            get
            {
                return _assessment;
            }
            set
            {
                _assessment = value;
                OnPropertyChanged("Braking_AssessmentString");
            }
        }
        #endregion

        public RecommendationsForm_Braking() : this(null)
        { }

        public RecommendationsForm_Braking(CurrentTune currentTune, bool bInitialRecommendation = false)
        {
            _currentTune = currentTune;
            _bInitialRecommendation = bInitialRecommendation;

            // For example, a page built with a null tune gets a new Recommendations object rather
            // than null.
            Recommendations = _currentTune?.ChassisCalculator?.CurrentRecommendations ?? new Recommendations();

            // This runs before BindingContext is set at the end of the constructor, because
            // TuneVisibility raises no change notification of its own.
            _currentTune?.EnableVisibilityForChangedTuneValues(TuneVisibility);

            InitializeComponent();

            if (bInitialRecommendation)
            {
                gridBraking.IsVisible = false;
            }
            else
            {
                // Say braking needs work, it is not optimised, and both the bias and pressure
                // adjustments are 0. The "more brake force" label shows and the values label
                // hides. With a pressure adjustment of 5, the values label shows instead.
                lblMoreBrakeForce.IsVisible = (Recommendations.Braking && !Recommendations.Braking_IsOptimised && Recommendations.BrakingBias_AdjustForward == 0 && Recommendations.BrakingPressure_Adjustment == 0);
                lblBrakingValues.IsVisible = !lblMoreBrakeForce.IsVisible;
            }
            lblDebug.IsVisible = App.EnableDebugTrace;
            txtDebug.IsVisible = App.EnableDebugTrace;

            // Binding to the page itself lets the XAML read the Braking_* properties and
            // TuneVisibility; UpdateLabels then fills them.
            this.BindingContext = this;
            UpdateLabels();
        }

        protected override void OnAppearing()
        {
            base.OnAppearing();
            // In initial mode an unchanged tune means nothing was adjusted for braking, so the
            // page hands over to telemetry recording at once.
            if (_bInitialRecommendation && !_currentTune.HasTuneChanged())
            {
                Application.Current.MainPage = new GatherTelemetryForm(_currentTune);
            }
            else if (_bInitialRecommendation)
            {
                PopupManager.BeginShowPopup(this, PopupManager.CustomPopup.BrakingAutoRecommendationInfo);
            }
        }

        private void UpdateLabels()
        {
            // All control and property updates are queued onto the UI thread as a single block.
            Device.BeginInvokeOnMainThread(() =>
            {
                // An optimised result hides the assessment button and offers "Continue"; otherwise
                // the next-step button reads "Skip", because pressing it discards the pending
                // changes.
                if (Recommendations.Braking_IsOptimised)
                {
                    lblBrakingValues.Text = "The optimal braking values are";
                    btnStartAssessment.IsVisible = false;
                    btnNextStep.Text = "Continue to " + _currentTune.GetStepLabel(_currentTune.NextStep);
                }
                else
                {
                    lblBrakingValues.Text = "Please adjust the following components";
                    btnStartAssessment.IsVisible = true;
                    btnNextStep.Text = "Skip to " + _currentTune.GetStepLabel(_currentTune.NextStep);
                }

                // The tune's brake values are cast to decimal for the bound properties.
                Braking_Pressure = (decimal)this.Tune.Brakes.Pressure;
                Braking_Balance = (decimal)this.Tune.Brakes.Balance;
                Braking_AssessmentString = Recommendations.Braking_AssessmentString;
            });
        }

        protected override bool OnBackButtonPressed()
        {
            // Always capture Back key presses and disable it in recommendation screens
            // The user should use the Save or Undo buttons instead
            return true;
        }

        async void StartAssessment_Clicked(object sender, EventArgs e)
        {
            // Saves the tune before replacing the page with the telemetry recorder.
            await _currentTune.Save(false);
            Application.Current.MainPage = new GatherTelemetryForm(_currentTune);
        }

        async void NextStep_Clicked(object sender, EventArgs e)
        {
            try
            {
                // Only accept the results if there are no more changes to apply
                if (!Recommendations.Braking_IsOptimised)
                {
                    // Skipping reverts the recommendations that were applied but not confirmed, so
                    // they do not stay in the saved tune.
                    _currentTune.ChassisCalculator.UndoRecommendations(Recommendations);
                }
            
                // NextStep is read before the step changes, which moves the tune one step forward.
                _currentTune.TuningStep_Chassis = _currentTune.NextStep;
            
                await _currentTune.Save(false);

                // Last tuning step completed TuningSteps_Chassis.TuneComplete
                if (_currentTune.TuningStep_Chassis == TuningSteps_Chassis.TuneComplete)
                {
                    // The finished tune goes to the results view, and nothing is recalculated.
                    Application.Current.MainPage = new TuneResultsForm(_currentTune, TuneResultsForm.TuneState.CompletedTune);
                    return;
                }

                // Check there is still data in the chassis calculator
                if (_currentTune.ChassisCalculator?.LastTuningResult != null)
                { 
                    // Recalculate the new recommendations
                    var recommendations = _currentTune.ChassisCalculator.CalculateRecommendations(_currentTune.TuningStep_Chassis, _currentTune.ChassisCalculator.LastTuningResult, false);
                    // The new recommendations are applied to the tune before the next form opens
                    // and reads them from the calculator.
                    _currentTune.ChassisCalculator.ApplyRecommendations(recommendations);
            
                    // Update the screen
                    switch (_currentTune.TuningStep_Chassis)
                    {
                        // Every form opens in initial mode, so it shows the freshly applied
                        // recommendations rather than an assessment.
                        case TuningSteps_Chassis.TrackAnalysis:
                            Application.Current.MainPage = new RecommendationsForm_TrackAnalysis(_currentTune, true);
                            break;
                        case TuningSteps_Chassis.RideHeight:
                            Application.Current.MainPage = new RecommendationsForm_RideHeight(_currentTune, true);
                            break;
                        case TuningSteps_Chassis.Suspension:
                            Application.Current.MainPage = new RecommendationsForm_Suspension(_currentTune, true);
                            break;
                        // A Brakes step reopens this same page, whose OnAppearing then checks
                        // whether anything changed.
                        case TuningSteps_Chassis.Brakes:
                            Application.Current.MainPage = new RecommendationsForm_Braking(_currentTune, true);
                            break;
                        // A step with no recommendation form sends the user back to the tune menu.
                        default:
                            // Something went wrong, return to tune menu
                            Application.Current.MainPage = new TuneMenuPage(_currentTune);
                            break;
                    }
                }
                else
                { 
                    // Something went wrong, return to the telemetry recording stage
                    Application.Current.MainPage = new GatherTelemetryForm(_currentTune);
                }
            }
            catch (Exception ex)
            {
                // Detailed mode shows the full exception text, including the stack trace;
                // otherwise only the message is shown. Any failure in saving, calculating or
                // building the page ends at the tune menu.
                if (App.EnableDetailedExceptions)
                {
                    await PopupManager.ShowAlert(this, "Oops, something went wrong!", $"Exception: {ex.ToString()}", "Ok");
                }
                else
                {
                    await PopupManager.ShowAlert(this, "Oops, something went wrong!", $"An unexpected error occured processing the telemetry. Please try again.\r\n\r\nError: {ex.Message}", "Ok");
                }
                
                // Something went wrong, return to tune menu
                Application.Current.MainPage = new TuneMenuPage(_currentTune);
            }
        }
    }
}
