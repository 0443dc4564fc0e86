/*
 * Adjusts the wording of the four lap-requirement labels on the telemetry-gathering page, and
 * turns the latest telemetry capture into changes to the current tune before leaving the page. The
 * label text comes from a requested lap count if one is set, otherwise from race-time-only mode,
 * otherwise from fixed defaults. Applying telemetry branches on the tune's mode. Initial mode
 * copies car facts into the user parameters and saves them. Chassis mode applies calculator
 * recommendations and opens that step's recommendations page, and gears mode updates the gearing
 * calculator and opens the gear results page.
 */
using RSCloudPublic;
using RSCloudPublic.Enums;
using System;
using TelemetryEngine;
using TelemetryEngine.Telemetry;
using TuneItYourself.Services;
using TuningEngine;
using TuningEngine.Enums;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace TuneItYourself.Views
{
    public partial class GatherTelemetryForm : ContentPage
    {
        /// <summary>
        /// Each branch sets all four labels before returning, so no label keeps text from an
        /// earlier mode.
        /// </summary>
        private void UpdateLapRequirementLabels()
        {
            if (_requestedLapCount.HasValue) {
                // A count of 1 or less, including zero or a negative value, keeps the singular
                // wording; a count of 3 gives "Complete 3 laps".
                lblTrackAnalysisCompleteOneLapText.Text = (_requestedLapCount.Value <= 1) ? "Complete a single lap" : $"Complete {_requestedLapCount.Value} laps";
                lblRideHeightCompleteOneLapText.Text = (_requestedLapCount.Value <= 1) ? "Complete a single lap" : $"Complete {_requestedLapCount.Value} laps";
                // The suspension label never asks for fewer than two laps: a request of 1 or 2
                // still reads "at least two laps", and only 3 or more shows the number.
                lblSuspensionCompleteTwoPlusLapsText.Text = (_requestedLapCount.Value <= 2) ? "Complete at least two laps" : $"Complete {_requestedLapCount.Value} laps";
                lblBrakingCompleteHotLapText.Text = (_requestedLapCount.Value <= 1) ? "Complete a single lap" : $"Complete {_requestedLapCount.Value} laps";
                return;
            }
            if (_bUsingRaceTimeOnly) {
                lblTrackAnalysisCompleteOneLapText.Text = "Drive for at least two minutes";
                lblRideHeightCompleteOneLapText.Text = "Drive for at least two minutes";
                lblSuspensionCompleteTwoPlusLapsText.Text = "Drive for at least three minutes";
                lblBrakingCompleteHotLapText.Text = "Drive for at least two minutes";
                return;
            }
            lblTrackAnalysisCompleteOneLapText.Text = "Complete a single lap";
            lblRideHeightCompleteOneLapText.Text = "Complete a single lap";
            lblSuspensionCompleteTwoPlusLapsText.Text = "Complete at least two laps";
            lblBrakingCompleteHotLapText.Text = "Complete a single lap";
        }

        /// <summary>
        /// Being async void, callers cannot await it, so failures are handled in the catch below.
        /// If either the telemetry or the tune is missing, it returns without changing the page.
        /// </summary>
        private async void ApplyTelemetryToTune()
        {
            if (_lastTelemetry == null || _currentTune == null)
                return;

            try
            {
                if (_currentTune.TuningMode == TuningModes.Initial)
                {
                    _currentTune.UserParams.CarID = _lastTelemetry.Car.CarID;
                    // Any drivetrain other than FWD or AWD is stored as RWD.
                    _currentTune.UserParams.DriveType = _lastTelemetry.Car.DriveTrain == DriveTrainTypes.FWD ? DriveTypes.FWD
                        : _lastTelemetry.Car.DriveTrain == DriveTrainTypes.AWD ? DriveTypes.AWD
                        : DriveTypes.RWD;
                    // An unrecognised class string leaves the previously stored CarClass in place
                    // instead of failing the whole import. The game numbers its classes from D = 0.
                    if (int.TryParse(_lastTelemetry.Car.ClassID, out int carClass))
                        _currentTune.UserParams.CarClass = FM7_CarClasses.D + carClass;
                    _currentTune.UserParams.MaxRPM = _lastTelemetry.TuningResults.PeakRPM;
                    // Power arrives in horsepower and is kept for imperial units, otherwise
                    // multiplied by 0.7457 to give kW, e.g. 400 hp becomes 298 after truncation by
                    // the int cast.
                    _currentTune.UserParams.Power = _currentTune.UserParams.Units == Units.Imperial
                        ? (int)_lastTelemetry.TuningResults.PeakHorsePower
                        : (int)(_lastTelemetry.TuningResults.PeakHorsePower * 0.7457m);
                    _currentTune.UserParams.PowerRPM = (ushort)_lastTelemetry.TuningResults.PeakHorsePowerRPM;
                    // Torque arrives in N·m and is kept for metric units, while imperial
                    // multiplies by 0.737562 to give lb-ft, e.g. 500 N·m becomes 368.
                    _currentTune.UserParams.Torque = _currentTune.UserParams.Units == Units.Imperial
                        ? (int)(_lastTelemetry.TuningResults.PeakTorqueNM * 0.737562m)
                        : (int)_lastTelemetry.TuningResults.PeakTorqueNM;
                    _currentTune.UserParams.TorqueRPM = (ushort)_lastTelemetry.TuningResults.PeakTorqueRPM;
                    _currentTune.UserParams.TyreCircumferenceM = _lastTelemetry.TuningResults.RollingCircumferenceM;

                    // A gear count outside 4 to 10, such as 0 or 11, falls back to 6. The target
                    // gear count is then set to the same value.
                    int numGears = (_lastTelemetry.TuningResults.NumGears >= 4 && _lastTelemetry.TuningResults.NumGears <= 10)
                        ? _lastTelemetry.TuningResults.NumGears
                        : 6;
                    _currentTune.UserParams.NumGears = (FM7_Gears)numGears;
                    _currentTune.UserParams.TargetNumGears = _currentTune.UserParams.NumGears;

                    // The storage service is disposed only after both the lookup and the save. The
                    // balance and differential adjustments returned for this car ID are copied
                    // into the tune before it is saved.
                    using (var storage = new TuneStorageService())
                    {
                        var lastAdjustment = await storage.GetLastBalanceAdjustmentForCarID(_currentTune.UserParams.CarID, _currentTune.TuneID);
                        _currentTune.UserParams.BalanceAdjustment = lastAdjustment.Item1;
                        _currentTune.UserParams.DifferentialAdjustment = lastAdjustment.Item2;
                        await storage.SaveTuneParams(_currentTune, false);
                    }

                    // Setting MainPage replaces the whole page rather than pushing one, so this
                    // form is not left on a back stack.
                    Application.Current.MainPage = new TuneMenuPage(_currentTune);
                }
                else if (_currentTune.TuningMode == TuningModes.Chassis)
                {
                    // Recommendations for the current chassis step are computed from the telemetry
                    // and applied to the tune before the next page is built, so that page receives
                    // the already-updated tune.
                    Recommendations recommendations = _currentTune.ChassisCalculator.CalculateRecommendations(_currentTune.TuningStep_Chassis, _lastTelemetry.TuningResults, true);
                    _currentTune.ChassisCalculator.ApplyRecommendations(recommendations);

                    // Each of the four known steps opens its matching recommendations page, and
                    // any other step falls back to the tune menu.
                    switch (_currentTune.TuningStep_Chassis)
                    {
                        case TuningSteps_Chassis.TrackAnalysis:
                            Application.Current.MainPage = new RecommendationsForm_TrackAnalysis(_currentTune, false);
                            break;
                        case TuningSteps_Chassis.RideHeight:
                            Application.Current.MainPage = new RecommendationsForm_RideHeight(_currentTune, false);
                            break;
                        case TuningSteps_Chassis.Suspension:
                            Application.Current.MainPage = new RecommendationsForm_Suspension(_currentTune, false);
                            break;
                        case TuningSteps_Chassis.Brakes:
                            Application.Current.MainPage = new RecommendationsForm_Braking(_currentTune, false);
                            break;
                        default:
                            Application.Current.MainPage = new TuneMenuPage(_currentTune);
                            break;
                    }
                }
                else if (_currentTune.TuningMode == TuningModes.Gears)
                {
                    // Gearing always restarts at the gear-ratio step before the calculator is
                    // updated from the telemetry. The info popup is awaited before the results
                    // page replaces this one.
                    _currentTune.TuningStep_Gearing = TuningSteps_Gearing.Step1_GearRatios;
                    _currentTune.UpdateGearingCalculator(_lastTelemetry.TuningResults);
                    await PopupManager.ShowPopup(this, PopupManager.CustomPopup.GearTuningProcessInfo);
                    Application.Current.MainPage = new TuneResultsForm_Gears(_currentTune, TuneResultsForm_Gears.TuneState.PartialTune);
                }
                else
                {
                    Application.Current.MainPage = new TuneMenuPage(_currentTune);
                }
            }
            catch (Exception ex)
            {
                // The app-wide flag chooses between the full exception text and only its message.
                // After the alert, the user is always returned to the tune menu.
                if (App.EnableDetailedExceptions)
                    await PopupManager.ShowAlert(this, "Oops, something went wrong!", "Exception: " + ex.ToString(), "Ok");
                else
                    await PopupManager.ShowAlert(this, "Oops, something went wrong!", "An unexpected error occured processing the telemetry. Please try again.\r\n\r\nError: " + ex.Message, "Ok");

                Application.Current.MainPage = new TuneMenuPage(_currentTune);
            }
        }
    }
}
