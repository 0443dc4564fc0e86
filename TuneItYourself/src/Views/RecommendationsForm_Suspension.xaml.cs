using System;
using System.Diagnostics;
using Xamarin.Essentials;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

using TuningEngine.Enums;
using TuneItYourself.Services;
using TuneItYourself.Models;
using TuningEngine;
using Rg.Plugins.Popup.Contracts;
using Rg.Plugins.Popup.Services;
using static TuneItYourself.Models.TuneResultsVisibility;
using TuneItYourself.Database;
using Microsoft.EntityFrameworkCore;
using System.ComponentModel.DataAnnotations.Schema;
using Plugin.StoreReview;
using System.Runtime.CompilerServices;
using System.IO;
using Newtonsoft.Json;
using Microsoft.Extensions.Logging;
using Plugin.InAppBilling;

using AeroOptimisations = TuningEngine.Enums.AeroOptimisations;

namespace TuneItYourself.Views
{
	[XamlCompilation(XamlCompilationOptions.Compile)]
	public partial class RecommendationsForm_Suspension : ContentPage 
	{
		CurrentTune _currentTune;
		int _balanceAdjustment;
		int _differentialAdjustment;
		bool _bInitialRecommendation;

		string _assessment;
 
		decimal _camberFront;
		decimal _camberRear;
		decimal _springsFront;
		decimal _springsRear;
		decimal _arbFront;
		decimal _arbRear;
		decimal _reboundFront;
		decimal _reboundRear;
		decimal _bumpFront;
		decimal _bumpRear;
		decimal _rideHeightFront;
		decimal _rideHeightRear;

		// Tune
		public TuningEngine.Tune.Tune Tune { get { return _currentTune.Tune; } }
		/// <summary>
		/// Falls back to an empty Recommendations when there is no tune or calculator, so bindings
		/// and checks never see null.
		/// </summary>
		public Recommendations Recommendations { get { return _currentTune?.ChassisCalculator?.CurrentRecommendations ?? new TuningEngine.Recommendations(); } }
		/// <summary>
		/// These three compare the page's pending values with the saved user parameters. They stay
		/// true until StartAssessment_Clicked writes the values back.
		/// </summary>
		public bool BalanceAdjustmentChanged { get { return (_balanceAdjustment != _currentTune.UserParams.BalanceAdjustment); } }
		public bool DifferentialAdjustmentChanged { get { return (_differentialAdjustment != _currentTune.UserParams.DifferentialAdjustment); } }
		public bool AeroOptimisationChanged { get { return (_aeroOptimisation != _currentTune.UserParams.AeroOptimisation); } }
		public AeroOptimisations UIAeroOptimisation { get; set; }

		/// <summary>
		/// Page Title
		/// </summary>
		public string PageTitle { get; set; } = "Recommendations";

		/// <summary>
		/// Determines visibility of the tune results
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
			Section_Springs_RideHeight = false,
			Section_Springs_Springs = false,
			Section_Springs_Springs_UnableToUseHint = false,
			Section_TyrePressures = false,
			Section_Geometry_AntiGeometryDive = false,
			Section_Geometry_AntiGeometrySquat = false,
			Section_Geometry_RollCenterFront = false,
			Section_Geometry_RollCenterRear = false
		};

		/// <summary>
		/// Ride Height Front
		/// </summary>
		public decimal RideHeight_Front
		{
			get { return _rideHeightFront; }
			set
			{
				_rideHeightFront = value;
				OnPropertyChanged("RideHeight_Front");
			}
		}
		/// <summary>
		/// Ride Height Rear
		/// </summary>
		public decimal RideHeight_Rear
		{
			get { return _rideHeightRear; }
			set
			{
				_rideHeightRear = value;
				OnPropertyChanged("RideHeight_Rear");
			}
		}

		/// <summary>
		/// Camber Front
		/// </summary>
		public decimal Camber_Front
		{
			get { return _camberFront; }
			set
			{
				_camberFront = value;
				OnPropertyChanged("Camber_Front");
			}
		}
		/// <summary>
		/// Camber Rear
		/// </summary>
		public decimal Camber_Rear
		{
			get { return _camberRear; }
			set
			{
				_camberRear = value;
				OnPropertyChanged("Camber_Rear");
			}
		}

		/// <summary>
		/// Springs Front
		/// </summary>
		public decimal Springs_Front
		{
			get { return _springsFront; }
			set
			{
				_springsFront = value;
				OnPropertyChanged("Springs_Front");
			}
		}
		/// <summary>
		/// Springs Rear
		/// </summary>
		public decimal Springs_Rear
		{
			get { return _springsRear; }
			set
			{
				_springsRear = value;
				OnPropertyChanged("Springs_Rear");
			}
		}
		/// <summary>
		/// ARB Front
		/// </summary>
		public decimal ARB_Front
		{
			get { return _arbFront; }
			set
			{
				_arbFront = value;
				OnPropertyChanged("ARB_Front");
			}
		}
		/// <summary>
		/// ARB Rear
		/// </summary>
		public decimal ARB_Rear
		{
			get { return _arbRear; }
			set
			{
				_arbRear = value;
				OnPropertyChanged("ARB_Rear");
			}
		}
		/// <summary>
		/// Rebound Front
		/// </summary>
		public decimal Rebound_Front
		{
			get { return _reboundFront; }
			set
			{
				_reboundFront = value;
				OnPropertyChanged("Rebound_Front");
			}
		}
		/// <summary>
		/// Rebound Rear
		/// </summary>
		public decimal Rebound_Rear
		{
			get { return _reboundRear; }
			set
			{
				_reboundRear = value;
				OnPropertyChanged("Rebound_Rear");
			}
		}
		/// <summary>
		/// Bump Front
		/// </summary>
		public decimal Bump_Front
		{
			get { return _bumpFront; }
			set
			{
				_bumpFront = value;
				OnPropertyChanged("Bump_Front");
			}
		}
		/// <summary>
		/// Bump Rear
		/// </summary>
		public decimal Bump_Rear
		{
			get { return _bumpRear; }
			set
			{
				_bumpRear = value;
				OnPropertyChanged("Bump_Rear");
			}
		}
		/// <summary>
		/// String value for Suspension assessment
		/// </summary>
		public string Suspension_AssessmentString
		{
			get { return _assessment; }
			set
			{
				_assessment = value;
				OnPropertyChanged("Suspension_AssessmentString");
			}
		}

		/// <summary>
		/// Digital Aero Optimisation
		/// </summary>
		AeroOptimisations _aeroOptimisation = AeroOptimisations.Grip;

		/// <summary>
		/// Empty Constructor, needed when using XAML and navigation. Do not remove
		/// </summary>
		public RecommendationsForm_Suspension()
		{
			// Empty constructor needed when using XAML and navigation. Do not remove. With no tune
			// it only builds the controls: the set up constructor reads the tune at once.
			InitializeComponent();
		}

		/// <summary>
		/// Set up Constructor
		/// </summary>
		public RecommendationsForm_Suspension(CurrentTune currentTune, bool bInitialRecommendation = false)
		{
			_currentTune = currentTune;
			_bInitialRecommendation = bInitialRecommendation;

			// Read straight from the user parameters because the picker binding is not live until
			// BindingContext is set further down.
			UIAeroOptimisation = _currentTune.UserParams.AeroOptimisation;

			InitializeComponent();

			// On the first visit the cached recommendations hold only default values, so the
			// result row stays hidden.
			if (bInitialRecommendation)
			{
				// No tune yet calculated, let UI know to ignore current cached *Recommendations* (which are default/no values)
				gridSuspension.IsVisible = false;
			}

			// Debug trace visibility
			lblDebug.IsVisible = App.EnableDebugTrace;
			txtDebug.IsVisible = App.EnableDebugTrace;

			// Current balance adjustment
			_balanceAdjustment = _currentTune.UserParams.BalanceAdjustment;
			// _balanceAdjustment is assigned before the slider value, so the ValueChanged event
			// this raises sees an equal value and returns without reapplying the adjustment.
			sliderBalance.Value = _balanceAdjustment;

			// Current differential adjustment
			_differentialAdjustment = _currentTune.UserParams.DifferentialAdjustment;
			// Same ordering as the balance slider: the field is set first so the raised
			// ValueChanged event returns early.
			sliderDifferential.Value = _differentialAdjustment;

			// Current aero optimisation
			_aeroOptimisation = _currentTune.UserParams.AeroOptimisation;

			// Aero optimisation
			lineAeroOptimisation.IsVisible = _currentTune.UserParams.AdjustableAeroInstalled;
			gridAeroOptimisation.IsVisible = _currentTune.UserParams.AdjustableAeroInstalled;

			// Bind values
			BindingContext = this;

			valueAeroOptimisation.ItemsSource = Enum.GetValues(typeof(AeroOptimisations));
			// _aeroOptimisation already holds this value, so the SelectedIndexChanged event raised
			// here returns before calling ApplyAeroOptimisationChange.
			valueAeroOptimisation.SelectedItem = _currentTune.UserParams.AeroOptimisation;

			// Update labels
			UpdateLabels();
		}

		/// <summary>
		/// Overridden for showing appropriate popup page when appearing (every time the page loads)
		/// </summary>
		protected override void OnAppearing()
		{
			base.OnAppearing();

			// On the first visit, a tune the calculation left unchanged has nothing to show. The
			// page is replaced at once by telemetry gathering, and no popup is shown.
			if (_bInitialRecommendation && !_currentTune.HasTuneChanged())
			{ 
				// No change, no need to show recommendation, go direct to telemetry gathering
				Application.Current.MainPage = new GatherTelemetryForm(_currentTune);
			}
			else 
			if (_bInitialRecommendation)
			{
				// If we are performing the initial tune calculation, show info popup
				PopupManager.BeginShowPopup(this, PopupManager.CustomPopup.SuspensionAutoRecommendationInfo);
			}
			else
			{
				// Otherwise Show re-optimised messages if applicable
				if (Recommendations.Suspension_IsOptimised && Recommendations.Suspension_IsOptimisedFromLast)
				{
					// Show reverted message
					PopupManager.BeginShowPopup(this, PopupManager.CustomPopup.RecommendationReverted);
				}
			}
		}

		/// <summary>
		/// Util function to add + sign on the front of positive numbers for display strings
		/// </summary>
		string FormatBalanceAdjustment(int value)
		{
			// Examples: 3 becomes "+3", 0 stays "0", -2 stays "-2".
			if (value > 0)
				return "+" + value.ToString();
			return value.ToString();
		}

		/// <summary>
		/// Update labels depending on optimised or not
		/// </summary>
		void UpdateLabels()
		{
			// Enable TuneResultsDetailForm visiblities based on what's changed
			_currentTune?.EnableVisibilityForChangedTuneValues(TuneVisibility);

			// The body runs later on the UI thread. Recommendations, the pending adjustments and
			// the tune values are read when it runs, not when UpdateLabels is called.
			Device.BeginInvokeOnMainThread(() =>
			{
				// The suspension counts as finished only when it is optimised and no slider or
				// aero choice differs from the saved user parameters. Any pending change sends the
				// page back to assessment mode.
				if (Recommendations.Suspension_IsOptimised &&
					!BalanceAdjustmentChanged && !DifferentialAdjustmentChanged && !AeroOptimisationChanged)
				{
					lblSuspensionValues.Text = "The optimal suspension values are";

					// Update buttons visibility
					btnStartAssessment.IsVisible = false;
					btnNextStep.Text = "Continue to " + _currentTune.GetStepLabel(_currentTune.NextStep);
					btnUnableToUse.IsVisible = false;
					btnReturnToTuneMenu.IsVisible = true;

					// Enable all relevant sections in case a preset was changed on-the-spot (HAVEN'T SAVED TUNE YET)
					// We still want to see all the tune values in the preview
					TuneVisibility.Section_Aero = _currentTune.UserParams.AdjustableAeroInstalled;
					TuneVisibility.Section_Alignment_Camber = true;
					TuneVisibility.Section_Alignment_SteeringFM8 =  _currentTune.UserParams.GameID == GameIDs.FM8;
					TuneVisibility.Section_Alignment_ToeAndCaster = true;
					TuneVisibility.Section_AntiRollBars = true;
					TuneVisibility.Section_Brakes = true;
					TuneVisibility.Section_Damping = true;
					TuneVisibility.Section_Differential_Front = _currentTune.UserParams.DriveType != DriveTypes.RWD;
					TuneVisibility.Section_Differential_Rear = _currentTune.UserParams.DriveType != DriveTypes.FWD;
					TuneVisibility.Section_Springs_RideHeight = true;
					TuneVisibility.Section_Springs_Springs = true;
					TuneVisibility.Section_Springs_Springs_UnableToUseHint = false;
					TuneVisibility.Section_TyrePressures = true;

					// FM8 Geometry
					TuneVisibility.Section_Geometry_RollCenterFront = _currentTune.UserParams.GameID == GameIDs.FM8;
					TuneVisibility.Section_Geometry_RollCenterRear = _currentTune.UserParams.GameID == GameIDs.FM8;
					TuneVisibility.Section_Geometry_AntiGeometryDive = _currentTune.UserParams.GameID == GameIDs.FM8;
					TuneVisibility.Section_Geometry_AntiGeometrySquat = _currentTune.UserParams.GameID == GameIDs.FM8;
				}
				else
				{
					lblSuspensionValues.Text = "Please adjust the following components";

					// Update buttons visibility
					btnStartAssessment.IsVisible = true;
					btnNextStep.Text = "Skip to " + _currentTune.GetStepLabel(_currentTune.NextStep);
					btnUnableToUse.IsVisible = true;
					btnReturnToTuneMenu.IsVisible = false;
				}

				// Show the unable to use hint only when the unable to use button is visible
				TuneVisibility.Section_Springs_Springs_UnableToUseHint = btnUnableToUse.IsVisible;

				// Override if no aero installed
				if (!_currentTune.UserParams.AdjustableAeroInstalled)
					TuneVisibility.Section_Aero = false;

				// Update spin-box values
				ARB_Front = Tune.ARB.Front;
				ARB_Rear = Tune.ARB.Rear;
				Rebound_Front = Tune.Damping.Rebound_Front;
				Rebound_Rear = Tune.Damping.Rebound_Rear;
				Bump_Front = Tune.Damping.Bump_Front;
				Bump_Rear = Tune.Damping.Bump_Rear;
				Camber_Front = Tune.Alignment.Camber_Front;
				Camber_Rear = Tune.Alignment.Camber_Rear;
				Springs_Front = Tune.Springs.Front;
				Springs_Rear = Tune.Springs.Rear;
				RideHeight_Front = Tune.RideHeight.Front;
				RideHeight_Rear = Tune.RideHeight.Rear;

				// Display Assessment String
				if (BalanceAdjustmentChanged || DifferentialAdjustmentChanged || AeroOptimisationChanged)
					Suspension_AssessmentString = "Further Assessment Required";
				else
					Suspension_AssessmentString = Recommendations.Suspension_AssessmentString;

				// Adjustment label string display
				lblBalanceValue.Text = FormatBalanceAdjustment(_balanceAdjustment);
				lblDifferentialValue.Text = FormatBalanceAdjustment(_differentialAdjustment);

				// Update aero UI
				UIAeroOptimisation = _aeroOptimisation;

				// Inform binding values to update label values
				OnPropertyChanged("TuneVisibility");
			});
		}

		/// <summary>
		/// Back button behaviour
		/// </summary>
		protected override bool OnBackButtonPressed()
		{
			// Always returns true, so the hardware back button never pops the page. It only acts
			// when the page shows the Return to Tune Menu button, i.e. in the optimised state.
			if (btnReturnToTuneMenu.IsVisible)
				ReturnToTuneMenu_Clicked(this, EventArgs.Empty);
			return true;
		}

		/// <summary>
		/// Return to Tune menu
		/// </summary>
		async void ReturnToTuneMenu_Clicked(object sender, EventArgs e)
		{
			// Apply changes to inputs to update outputs
			if (Recommendations.Suspension_IsOptimised)
			{
				// Update tracker step
				_currentTune.TuningStep_Chassis = _currentTune.NextStep;
			}
			else
			{
				_currentTune.ChassisCalculator.UndoRecommendations(Recommendations);
			}

			// Saved before the page is replaced, so the menu is built from the stored state.
			await _currentTune.Save();

			Application.Current.MainPage = new TuneMenuPage(_currentTune);
		}

		/// <summary>
		/// Form Button event handler: Save And Proceed
		/// </summary>
		async void StartAssessment_Clicked(object sender, EventArgs e)
		{
			// Assessment value update
			if (BalanceAdjustmentChanged)
				_currentTune.UserParams.BalanceAdjustment = _balanceAdjustment;
			if (DifferentialAdjustmentChanged)
				_currentTune.UserParams.DifferentialAdjustment = _differentialAdjustment;
			if (AeroOptimisationChanged)
				_currentTune.UserParams.AeroOptimisation = _aeroOptimisation;

			// Saved before navigation, so telemetry gathering starts from the new parameters.
			await _currentTune.Save();

			// Go to gather telemetry
			Application.Current.MainPage = new GatherTelemetryForm(_currentTune);
		}

		/// <summary>
		/// Form Button event handler: Skip To Next Step
		/// </summary>
		async void NextStep_Clicked(object sender, EventArgs e)
		{
			try
			{
				// Skipping an unfinished step rolls back its recommendations, as the
				// return-to-menu path does.
				if (!Recommendations.Suspension_IsOptimised)
				{
					_currentTune.ChassisCalculator.UndoRecommendations(Recommendations);
				}

				// Update tracker step
				_currentTune.TuningStep_Chassis = _currentTune.NextStep;

				await _currentTune.Save();

				// Goto next step page
				switch (_currentTune.TuningStep_Chassis)
				{
					// All means every chassis step is done, so the completed results are shown
					// instead of another recommendation page.
					case TuningSteps_Chassis.TuneComplete:
						{
							// Tuning complete - goto results
							Application.Current.MainPage = new TuneResultsForm(_currentTune, TuneResultsForm.TuneState.CompletedTune);
						}
						break;
					default:
						{
							// Recommendations for the next step can only be worked out from an
							// earlier tuning result. Without one, the user must gather telemetry
							// first.
							if (_currentTune.ChassisCalculator?.LastTuningResult != null)
							{
								// Show the recommendations
								var recommendations = _currentTune.ChassisCalculator.CalculateRecommendations(
									_currentTune.TuningStep_Chassis,
									_currentTune.ChassisCalculator.LastTuningResult,
									false);

								// Apply & save recommendations (that didn't depend on telemetry)
								_currentTune.ChassisCalculator.ApplyRecommendations(recommendations);

								switch (_currentTune.TuningStep_Chassis)
								{
									case TuningSteps_Chassis.TrackAnalysis:
										Application.Current.MainPage = new RecommendationsForm_TrackAnalysis(_currentTune, true);
										break;
									case TuningSteps_Chassis.RideHeight:
										Application.Current.MainPage = new RecommendationsForm_RideHeight(_currentTune, true);
										break;
									case TuningSteps_Chassis.Suspension:
										// A fresh instance of this page is created with the
										// initial flag set. Its OnAppearing then either shows the
										// info popup or, when nothing changed, goes straight to
										// telemetry gathering.
										Application.Current.MainPage = new RecommendationsForm_Suspension(_currentTune, true);
										break;
									case TuningSteps_Chassis.Brakes:
										Application.Current.MainPage = new RecommendationsForm_Braking(_currentTune, true);
										break;
									default:
										Application.Current.MainPage = new TuneMenuPage(_currentTune);
										break;
								} 
							}
							else
							{
								Application.Current.MainPage = new GatherTelemetryForm(_currentTune);
							}
						}
						break;
				}
			}
			catch (Exception ex)
			{
				// Only the message is shown unless detailed exceptions are enabled. Either way the
				// user is returned to the tune menu.
				if (App.EnableDetailedExceptions)
					await PopupManager.ShowAlert(this, "Oops, something went wrong!", "Exception: " + ex.ToString(), "Ok");
				else
					await PopupManager.ShowAlert(this, "Oops, something went wrong!", "An unexpected error occured processing the telemetry. Please try again.\r\n\r\nError: " + ex.Message, "Ok");

				// Goto tune menu
				Application.Current.MainPage = new TuneMenuPage(_currentTune);
			}
		}

		/// <summary>
		/// Handler for when the recommended results cannot be used
		/// </summary>
		async void BtnUnableToUse_Clicked(System.Object sender, System.EventArgs e)
		{
			if (await _currentTune?.HandleError_UnableToUseResults(this))
			{
				// Update labels
				OnPropertyChanged("Tune");
				// Tune and Recommendations are computed properties, so bindings must be told they
				// changed before the labels are rebuilt.
				OnPropertyChanged("Recommendations");
				UpdateLabels();

				// Scroll to top
				await scrollView.ScrollToAsync(0, 0, true);
			}
		}

		/// <summary>
		/// Balance Adjustment Slider Changed handler
		/// </summary>
		void BalanceSlider_ValueChanged(object sender, ValueChangedEventArgs args)
		{
			// The slider runs from -15 to 15 as a double and is stored as a whole step. Math.Round
			// rounds halves to even, so 2.5 becomes 2 and 3.5 becomes 4.
			int newValue = (int)Math.Round(args.NewValue);
			// Drags within the same whole step, and the snap-back below, end here without
			// recalculating.
			if (newValue == _balanceAdjustment) return;

			_balanceAdjustment = newValue;
			// Snaps the thumb to the whole step. The ValueChanged event this raises carries the
			// same integer and returns at the check above.
			sliderBalance.Value = _balanceAdjustment;

			// Force reapply of balance adjustment
			_currentTune.ApplyBalanceAdjustmentChange(_balanceAdjustment);

			// Update labels
			OnPropertyChanged("Tune");
			OnPropertyChanged("Recommendations");
			UpdateLabels();
		}

		/// <summary>
		/// Differential Adjustment Slider Changed handler
		/// </summary>
		void DifferentialSlider_ValueChanged(object sender, ValueChangedEventArgs args)
		{
			// Rounded to a whole step the same way as the balance slider, so 2.5 becomes 2.
			int newValue = (int)Math.Round(args.NewValue);
			if (newValue == _differentialAdjustment) return;

			_differentialAdjustment = newValue;
			// Snaps the thumb to the whole step. The re-raised event returns early because the
			// value is unchanged.
			sliderDifferential.Value = _differentialAdjustment;

			// Force reapply of differential adjustment
			_currentTune.ApplyDifferentialAdjustmentChange(_differentialAdjustment);

			// Update labels
			OnPropertyChanged("Tune");
			OnPropertyChanged("Recommendations");
			UpdateLabels();
		}

		/// <summary>
		/// Aero Optimisation drop-down watcher
		/// </summary>
		void ValueAeroOptimisation_SelectedIndexChanged(object sender, System.EventArgs e)
		{
			// Reads the bound property rather than the picker, and compares it with the last
			// applied value so repeated events do not reapply.
			AeroOptimisations value = UIAeroOptimisation;
			if (value == _aeroOptimisation) return;

			_aeroOptimisation = value;

			// Force reapply of aero optimisation
			_currentTune.ApplyAeroOptimisationChange(_aeroOptimisation);

			// Update labels
			OnPropertyChanged("Tune");
			OnPropertyChanged("Recommendations");
			UpdateLabels();
		}
	}
}
