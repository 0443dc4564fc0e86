/*
 * Xamarin.Forms page that shows the ride height recommendations for the current tune and lets the
 * user act on them. The constructor takes the recommendations from the chassis calculator, or an
 * empty set if there are none, and binds the page to itself so that the ride height and assessment
 * properties feed the XAML. OnAppearing can redirect straight back to telemetry gathering or show
 * an information popup. Each button saves the tune and then replaces Application.Current.MainPage.
 * When ride height is not yet optimised, skipping ahead or returning to the menu first undoes the
 * recommended changes.
 */
using System;

using Xamarin.Forms;
using Xamarin.Forms.Xaml;

using TuningEngine;
using TuningEngine.Enums;
using TuningEngine.Tune;
using TuneItYourself.Models;
using TuneItYourself.Services;

namespace TuneItYourself.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class RecommendationsForm_RideHeight : ContentPage
    {
        /// <summary>
        /// Set by the constructor. The parameterless constructor passes null, which leaves
        /// Recommendations as an empty set.
        /// </summary>
        private CurrentTune _currentTune;
        /// <summary>
        /// When true, the ride height grid is hidden and OnAppearing either redirects to telemetry
        /// gathering or shows the auto-recommendation popup.
        /// </summary>
        private bool _bInitialRecommendation;
        private string _assessment;
        private decimal _rideHeightFront;
        private decimal _rideHeightRear;

        public Recommendations Recommendations { get; set; }
        public Tune Tune
        {
            get
            {
                return _currentTune.Tune;
            }
        }

        /// <summary>
        /// Each setter raises OnPropertyChanged so that XAML bindings refresh, because the page is
        /// its own BindingContext.
        /// </summary>
        public decimal RideHeight_Front
        {
            get => _rideHeightFront;
            set
            {
                _rideHeightFront = value;
                OnPropertyChanged(nameof(RideHeight_Front));
            }
        }

        public decimal RideHeight_Rear
        {
            get => _rideHeightRear;
            set
            {
                _rideHeightRear = value;
                OnPropertyChanged(nameof(RideHeight_Rear));
            }
        }

        public string RideHeight_AssessmentString
        {
            get => _assessment;
            set
            {
                _assessment = value;
                OnPropertyChanged(nameof(RideHeight_AssessmentString));
            }
        }

        /// <summary>
        /// Chains to the main constructor with a null tune and no initial-recommendation flag.
        /// </summary>
        public RecommendationsForm_RideHeight() : this(null) { }
        public string PageTitle { get; set; } = "Recommendations";
        /// <summary>
        /// Only the ride height section starts visible. The constructor passes this object to
        /// EnableVisibilityForChangedTuneValues, which may switch on other sections.
        /// </summary>
        public TuneResultsVisibility TuneVisibility { get; set; } = new TuneResultsVisibility
        {
            Section_Aero = false,
            Section_Alignment_Camber = false,
            Section_Alignment_ToeAndCaster = false,
            Section_Alignment_SteeringFM8 = false,
            Section_AntiRollBars = false,
            Section_Brakes = false,
            Section_Damping = false,
            Section_Differential_Front = false,
            Section_Differential_Rear = false,
            Section_Springs_RideHeight = true,
            Section_Springs_Springs = false,
            Section_Springs_Springs_UnableToUseHint = false,
            Section_TyrePressures = false,
            Section_Geometry_AntiGeometryDive = false,
            Section_Geometry_AntiGeometrySquat = false,
            Section_Geometry_RollCenterFront = false,
            Section_Geometry_RollCenterRear = false,
        };

        public RecommendationsForm_RideHeight(CurrentTune currentTune, bool bInitialRecommendation = false)
        {
            _currentTune = currentTune;
            _bInitialRecommendation = bInitialRecommendation;

            // The null-conditional chain falls back to a new, empty Recommendations when there is
            // no tune, no calculator or no current recommendations.
            Recommendations = _currentTune?.ChassisCalculator?.CurrentRecommendations ?? new Recommendations();

            // Runs before InitializeComponent and before BindingContext is set, so the visibility
            // flags are adjusted before the bindings first read them.
            _currentTune?.EnableVisibilityForChangedTuneValues(TuneVisibility);

            InitializeComponent();

            if (bInitialRecommendation)
            {
                gridRideHeight.IsVisible = false;
            }

            // Debug controls appear only when the app-wide debug trace flag is on.
            lblDebug.IsVisible = App.EnableDebugTrace;
            txtDebug.IsVisible = App.EnableDebugTrace;

            this.BindingContext = this;

            // UpdateLabels queues its work on the main thread, so the labels fill in after the
            // constructor returns.
            UpdateLabels();
        }

        protected override void OnAppearing()
        {
            base.OnAppearing();

            // Has a change been made to the tune meaning we need a first recommendation
            if(_bInitialRecommendation && !_currentTune.HasTuneChanged())
            {
                // No change is waiting, so recommendations already actioned
                // Go back to telemetry menu to gather more data
                Application.Current.MainPage = new GatherTelemetryForm(_currentTune);
                // Returning here skips the popups below, because this page is being replaced.
                return;
            }

            // Reached with the flag set only when HasTuneChanged reported a pending change.
            if(_bInitialRecommendation)
            {
                PopupManager.BeginShowPopup(this, PopupManager.CustomPopup.RideHeightAutoRecommendationInfo);
            }
            else if(Recommendations.RideHeight_IsOptimised && Recommendations.RideHeight_IsOptimisedFromLast)
            {
                // If no changes have been recommended (because nothing needs improving), and Ride Height was one of the
                // parameters the user just edited to try to improve the car, we should tell them about the revert
                PopupManager.BeginShowPopup(this, PopupManager.CustomPopup.RecommendationReverted);
            }
        }

        private void UpdateLabels()
        {
            // All control and property updates are queued on the UI thread.
            Device.BeginInvokeOnMainThread(() =>
            {
                // When optimised, the assessment button is hidden, the next button reads "Continue
                // to …" and the return button appears. When not optimised, the assessment is
                // offered, the next button reads "Skip to …" and the return button is hidden.
                if (this.Recommendations.RideHeight_IsOptimised)
                {
                    lblRideHeightValues.Text = "The optimal Ride Height is";
                    btnStartAssessment.IsVisible = false;
                    btnNextStep.Text = "Continue to " + _currentTune.GetStepLabel(_currentTune.NextStep);
                    btnReturnToTuneMenu.IsVisible = true;
                }
                else
                {
                    lblRideHeightValues.Text = "Please adjust the following components";
                    btnStartAssessment.IsVisible = true;
                    btnNextStep.Text = "Skip to " + _currentTune.GetStepLabel(_currentTune.NextStep);
                    btnReturnToTuneMenu.IsVisible = false;
                }

                // Shows the tune's current ride heights, which include any recommended changes
                // already applied.
                this.RideHeight_Front = Tune.RideHeight.Front;
                this.RideHeight_Rear = Tune.RideHeight.Rear;

                this.RideHeight_AssessmentString = Recommendations.RideHeight_AssessmentString;
            });
        }

        protected override bool OnBackButtonPressed()
        {
            // The hardware back press only acts while the return button is visible. Returning true
            // consumes the press in every case, so it does nothing otherwise.
            if(btnReturnToTuneMenu.IsVisible)
            {
                ReturnToTuneMenu_Clicked(this, EventArgs.Empty);
            }

            return true;
        }

        private async void ReturnToTuneMenu_Clicked(object sender, EventArgs e)
        {
            // An optimised ride height advances the chassis step. Otherwise the step is left as it
            // is and the recommended changes are rolled back.
            if (Recommendations.RideHeight_IsOptimised)
            {
                // No recommendations have been made, so assume current tune is ideal
                _currentTune.TuningStep_Chassis = _currentTune.NextStep;
            }
            else
            {
                // Undo all the tune changes made to get the recommendations
                _currentTune.ChassisCalculator.UndoRecommendations(Recommendations);
            }

            // The save is awaited before MainPage is swapped, so the page is replaced only after
            // the save completes.
            await _currentTune.Save(false);

            // Switch back to tune menu
            Application.Current.MainPage = new TuneMenuPage(_currentTune);
        }

        private async void StartAssessment_Clicked(object sender, EventArgs e)
        {
            // The tune is kept with the recommendations applied, so new telemetry reflects the
            // adjusted ride height.
            await _currentTune.Save(false);

            // Switch to telemetry menu if user wants to gather more data to get better recommendations based on current tune settings
            Application.Current.MainPage = new GatherTelemetryForm(_currentTune);
        }

        private async void NextStep_Clicked(object sender, EventArgs e)
        {
            try
            {
                // Skipping while not optimised discards the recommended changes before the step
                // advances.
                if (!Recommendations.RideHeight_IsOptimised)
                {
                    // Undo all the tune changes made to get the recommendations
                    _currentTune.ChassisCalculator.UndoRecommendations(Recommendations);
                }

                // The step always advances here, whether or not ride height was optimised.
                _currentTune.TuningStep_Chassis = _currentTune.NextStep;
                await _currentTune.Save(false);

                // Navigation waits until the completion popup has been dismissed.
                await PopupManager.ShowPopup(this, PopupManager.CustomPopup.RideHeightCompleteInfo);

                // Display Tune Results Form
                if (_currentTune.TuningStep_Chassis == TuningSteps_Chassis.TuneComplete)
                {
                    // Completed Tune Results
                    Application.Current.MainPage = new TuneResultsForm(_currentTune, TuneResultsForm.TuneState.CompletedTune);
                }
                else
                {
                    // Partial Tune Results
                    Application.Current.MainPage = new TuneResultsForm(_currentTune, TuneResultsForm.TuneState.PartialTune);
                }
            }
            catch (Exception exc)
            {
                // With detailed exceptions on, the full exception text is shown. Otherwise only
                // the message is shown. In both cases the user is then returned to the tune menu.
                if (App.EnableDetailedExceptions)
                {
                    await PopupManager.ShowAlert(this, "Oops, something went wrong!", "Exception: " + exc.ToString(), "Ok");
                }
                else
                {
                    await PopupManager.ShowAlert(this, "Oops, something went wrong!", "An unexpected error occured processing the telemetry. Please try again.\r\n\r\nError: " + exc.Message, "Ok");
                }

                Application.Current.MainPage = new TuneMenuPage(_currentTune);
            }
        }
    }
}
