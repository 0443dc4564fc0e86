/*
 * Shows the outcome of a track-smoothness analysis for a tune and lets the user continue, go back
 * to the tune menu, or step back the track-smoothness class adjustment. The constructor takes the
 * chassis calculator's current recommendations, turns on result sections for values that changed,
 * and binds the page to itself so the XAML reads Tune, Recommendations, PageTitle and
 * TuneVisibility. On leaving, the page keeps the recommendations when TrackSmoothness is true and
 * otherwise undoes them on the calculator. It then saves the tune and replaces
 * Application.Current.MainPage.
 */
using System;

using Xamarin.Forms;
using Xamarin.Forms.Xaml;

using TuneItYourself.Resources;
using TuneItYourself.Services;

using TuneItYourself.Models;
using TuningEngine.Enums;

namespace TuneItYourself.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class RecommendationsForm_TrackAnalysis : ContentPage
    {
        private CurrentTune _currentTune = null;
        private bool _bInitialRecommendation = false;

        public TuningEngine.Recommendations Recommendations { get; set; }
        /// <summary>
        /// Forwards to the live tune object, so raising PropertyChanged for "Tune" makes bindings
        /// re-read values the calculator has just changed.
        /// </summary>
        public TuningEngine.Tune.Tune Tune {
            get {
                return _currentTune.Tune;
            }
        }

        /// <summary>
        /// Chains to the main constructor with no tune, so Recommendations falls back to a new
        /// empty instance.
        /// </summary>
        public RecommendationsForm_TrackAnalysis() : this(null, false)
        {

        }

        public string PageTitle { get; set; } = "Track Focused Base Tune";

        /// <summary>
        /// Every section starts hidden. EnableVisibilityForChangedTuneValues in the constructor
        /// switches on only those whose values changed.
        /// </summary>
        public TuneResultsVisibility TuneVisibility { get; set; } = new TuneResultsVisibility {
                Section_Aero = false,
                Section_Alignment_Camber = false,
                Section_Alignment_ToeAndCaster = false,
                Section_Alignment_SteeringFM8 = false,
                Section_AntiRollBars = false,
                Section_Brakes = false,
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

        public RecommendationsForm_TrackAnalysis(CurrentTune currentTune, bool bInitialRecommendation = false)
        {
            _currentTune = currentTune;
            _bInitialRecommendation = bInitialRecommendation;

            // The fallback keeps Recommendations non-null when there is no tune or calculator, so
            // later reads of its fields don't throw.
            Recommendations = _currentTune?.ChassisCalculator?.CurrentRecommendations ?? new TuningEngine.Recommendations();
            _currentTune?.EnableVisibilityForChangedTuneValues(TuneVisibility);

            InitializeComponent();

            // Runs after InitializeComponent because the named controls exist only from then, and
            // after the visibility call because it reads the flag that call sets.
            btnUnableToUse.IsVisible = TuneVisibility.Section_Springs_Springs_UnableToUseHint;
            lblDebug.IsVisible = App.EnableDebugTrace;
            txtDebug.IsVisible = App.EnableDebugTrace;

            // Set after the visibility flags are final, so the first binding pass already sees
            // them.
            BindingContext = this;

            UpdateLabels();
        }

        protected override void OnAppearing()
        {
            base.OnAppearing();

            // On the first recommendation, a tune with no changes skips this page and goes
            // straight back to gathering telemetry.
            if (_bInitialRecommendation && !_currentTune.HasTuneChanged()) {
                Application.Current.MainPage = new GatherTelemetryForm(_currentTune);
            }
            else {
                if (Recommendations.TrackSmoothness_ClassAdjustment != 0) {
                    //show it even though the tune didnt change
                    PopupManager.BeginShowPopup(this, PopupManager.CustomPopup.TrackFocusedBaseTuneInfo);
                }
                else {
                    PopupManager.BeginShowPopup(this, PopupManager.CustomPopup.TrackAnalysisCompleteInfo);
                }
            }
        }

        private void UpdateLabels()
        {
            // Queued on the main thread, so when called from the constructor it runs after
            // construction finishes.
            Device.BeginInvokeOnMainThread(() => {
                
                // Only a rating of 2 replaces the label text; any other rating keeps the text from
                // the XAML.
                if (Recommendations.TrackSmoothness_Rating == 2) {
                    lblTrackAnalysisValues.Text = Strings.Popup_TrackAnalysisCompletedInfo_Description;
                }

                // The label comes from the tune's next step, for example "Continue to " followed
                // by that step's label.
                btnNextStep.Text = "Continue to " + _currentTune.GetStepLabel(_currentTune.NextStep);
                btnReturnToTuneMenu.IsVisible = true;
            });
        }

        /// <summary>
        /// Returning true always consumes the back press, so back does nothing unless the menu
        /// button is visible.
        /// </summary>
        protected override bool OnBackButtonPressed()
        {
            if (btnReturnToTuneMenu.IsVisible) {
                ReturnToTuneMenu_Clicked(this, EventArgs.Empty);
            }
            return true;
        }

        private async void ReturnToTuneMenu_Clicked(object sender, EventArgs e)
        {
            // The step advances only in the kept case; in the undo case TuningStep_Chassis is left
            // as it was.
            if (Recommendations.TrackSmoothness) { //just advance the step
                _currentTune.TuningStep_Chassis = _currentTune.NextStep;
            }
            else { //Undo the process we just did
                _currentTune.ChassisCalculator.UndoRecommendations(Recommendations);
            }

            // Saved before navigation so the menu page gets the stored state.
            await _currentTune.Save(false);
            Application.Current.MainPage = new TuneMenuPage(_currentTune);
        }

        private async void NextStep_Clicked(object sender, EventArgs e)
        {
            try {
                // Unlike the menu path, the step always advances here, even after an undo.
                if (!Recommendations.TrackSmoothness) {
                    _currentTune.ChassisCalculator.UndoRecommendations(Recommendations);
                }

                _currentTune.TuningStep_Chassis = _currentTune.NextStep;
                await _currentTune.Save(false);

                // A completed chassis tune opens the results page; any other step goes on to the
                // next telemetry capture.
                if (_currentTune.TuningStep_Chassis == TuningSteps_Chassis.TuneComplete) {
                    Application.Current.MainPage = new TuneResultsForm(_currentTune, TuneResultsForm.TuneState.CompletedTune);
                }
                else {
                    Application.Current.MainPage = new GatherTelemetryForm(_currentTune);
                }
            }
            catch (Exception ex) {
                // Detailed mode shows ex.ToString(), including the stack trace; otherwise only the
                // message is shown.
                if (App.EnableDetailedExceptions) {
                    await PopupManager.ShowAlert(this, "Oops, something went wrong!", "Exception: " + ex.ToString(), "Ok");
                }
                else {
                    await PopupManager.ShowAlert(this, "Oops, something went wrong!", "An unexpected error occured processing the telemetry. Please try again." + "\r\n\r\n" + "Error: " + ex.Message, "Ok");
                }

                //let user try again
                Application.Current.MainPage = new TuneMenuPage(_currentTune);
            }
        }

        /// <summary>
        /// Moves the class adjustment one step toward zero by undoing, adjusting, then reapplying.
        /// For example, +2 becomes 1 on one click and 0 on the next, which hides the button. If the
        /// adjustment is already 0, nothing is reapplied and the button is just hidden.
        /// </summary>
        private async void BtnUnableToUse_Clicked(object sender, EventArgs e)
        {
            if (Recommendations.TrackSmoothness_ClassAdjustment != 0) {
                _currentTune.ChassisCalculator.UndoRecommendations(Recommendations);

                //Adjust the track smoothness
                if (Recommendations.TrackSmoothness_ClassAdjustment > 0) {
                    Recommendations.TrackSmoothness_ClassAdjustment--;
                }
                else if (Recommendations.TrackSmoothness_ClassAdjustment < 0) {
                    Recommendations.TrackSmoothness_ClassAdjustment++;
                }

                _currentTune.ChassisCalculator.ApplyRecommendations(Recommendations);
            }

            if (Recommendations.TrackSmoothness_ClassAdjustment == 0) {
                this.btnUnableToUse.IsVisible = false;
            }

            // The Tune and Recommendations object references do not change, so these notifications
            // are what make the bindings show the reapplied values.
            OnPropertyChanged("Tune");
            OnPropertyChanged("Recommendations");
            UpdateLabels();
            // Scrolls back to the top so the refreshed values are in view.
            await scrollView.ScrollToAsync(0, 0, true);
        }
    }
}
