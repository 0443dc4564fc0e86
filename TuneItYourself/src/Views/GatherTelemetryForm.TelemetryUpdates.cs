/*
 * Turns telemetry events into on-screen progress for a tuning session. Each update goes to
 * UpdateDisplay, which checks that the right car is being driven. It refreshes status text and the
 * per-step completion checks when the lap number changes, shows hints while a lap is under way,
 * and maintains the initial-tune checklist. Page fields such as _lastLap, _lastGear, _bHardBraking
 * and _bWrongCarDisplayed carry state between updates, and _if_OnReset clears most of them. Every
 * control change is posted through Device.BeginInvokeOnMainThread, and Cancel_Clicked chooses the
 * page to return to from the tuning mode.
 */
using System;
using Xamarin.Essentials;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

using TelemetryEngine;
using TelemetryEngine.Telemetry;
using TelemetryInterfaces;
using TelemetryInterfaces.CustomEventArgs;
using TuningEngine;
using TuningEngine.Enums;
using TuneItYourself.Models;


namespace TuneItYourself.Views
{
    public partial class GatherTelemetryForm : ContentPage
    {
        /// <summary>
        /// A null update is ignored. A car mismatch returns before any lap, hint or checklist
        /// handling, so nothing else on the page changes while the wrong car is driven.
        /// </summary>
        void UpdateDisplay(Telemetry telemetry)
        {
            if (telemetry == null)
                return;

            // The flag makes the activity indicator turn green on the first non-null update only,
            // instead of posting a UI change on every packet.
            if (!_bTelemetryReceived)
            {
                _bTelemetryReceived = true;
                Device.BeginInvokeOnMainThread(() =>
                {
                    activityIndicator.Color = Color.Green;
                });
            }

            // Race-time-generated laps are recognised only for FH4 and FH5 sessions with that
            // flag. UpdateTargetLabels runs only when this state flips, not on every update.
            bool bUsingRaceTimeOnly = false;
            if((App.GameInterface == GameIDs.FH4 ||
                App.GameInterface == GameIDs.FH5) &&
                telemetry.SessionInfo.SessionInfoFlags.HasFlag(SessionInfoFlags.SessionUsesRaceTimeGeneratedLaps))
            {
                bUsingRaceTimeOnly = true;
            }

            if (_bUsingRaceTimeOnly != bUsingRaceTimeOnly)
            {
                _bUsingRaceTimeOnly = bUsingRaceTimeOnly;
                UpdateTargetLabels(true);
            }


            // Any game other than FH4, FH5 or FM8 falls through to the FM7 demo car ID.
            string checkForCarID = App.GameInterface == GameIDs.FH4 ? App.DemoCarID_FH4 :
                                    App.GameInterface == GameIDs.FH5 ? App.DemoCarID_FH5 :
                                    App.GameInterface == GameIDs.FM8 ? App.DemoCarID_FM8 :
                                    App.DemoCarID_FM7;

            // An empty or "0" car ID counts as unknown and never triggers the message. The flag
            // stops the label from being re-posted on every packet, and the return skips
            // everything else while the wrong car stays in use.
            if (App.DemoMode && !string.IsNullOrEmpty(telemetry.Car.CarID) && telemetry.Car.CarID != "0" && telemetry.Car.CarID != checkForCarID)
            {
                // display the wrong car message
                if (!_bWrongCarDisplayed)
                {
                    Device.BeginInvokeOnMainThread(() =>
                    {
                        lblProcessing.IsVisible = false;
                        lblWrongCarDemo.IsVisible = true;
                    });
                }
                _bWrongCarDisplayed = true;
                return;

            }
            else if (!string.IsNullOrEmpty(_currentTune.UserParams.CarID) && !string.IsNullOrEmpty(telemetry.Car.CarID) &&
                _currentTune.UserParams.CarID != "0" && telemetry.Car.CarID != "0" && _currentTune.UserParams.CarID != telemetry.Car.CarID)
            {
                // display the wrong car message
                if (!_bWrongCarDisplayed)
                {
                    Device.BeginInvokeOnMainThread(() =>
                    {
                        lblProcessing.IsVisible = false;
                        lblWrongCar.IsVisible = true;
                    });
                }
                // This check applies only when both the tune's car ID and the telemetry car ID are
                // known and non-zero. For example, a tune with an empty car ID accepts any car.
                _bWrongCarDisplayed = true;
                return;
            }

            // Once a matching or unknown car arrives, both wrong-car labels are hidden, whichever
            // one was shown, and the processing text returns.
            if (_bWrongCarDisplayed)
            {
                // hide the wrong car message
                Device.BeginInvokeOnMainThread(() =>
                {
                    lblProcessing.IsVisible = true;
                    lblWrongCar.IsVisible = false;
                    lblWrongCarDemo.IsVisible = false;
                });
                _bWrongCarDisplayed = false;
            }

            // _if_OnUpdate records the lap only after this method returns, so this block runs once
            // per lap-number change. A change that arrives while a wrong-car message returns early
            // is still recorded, so it does not trigger this block later.
            if (telemetry.Player.CurrentLapNum != _lastLap)
            {
                string msg = "";

                // Lap 0 is treated as not yet started, which selects the waiting or unavailable
                // message below.
                _lapStarted = telemetry.Player.CurrentLapNum > 0;

                // Every race state at or past Finished is reported as finished, so the order of
                // these checks matters.
                if (telemetry.SessionInfo.RaceState >= RaceStates.Finished)
                {
                    msg = "Session has finished.";
                }
                else if (_lapStarted)
                {
                    msg = "Receiving Telemetry..";
                }
                else if (telemetry.SessionInfo.RaceState == RaceStates.Starting)
                {
                    msg = "Waiting for session to start..";
                }
                else
                    msg = "Session information unavailable.";

                Device.BeginInvokeOnMainThread(() =>
                {
                    lblProcessing.Text = msg;

                    // This is the default test for enabling Process. Time-based results need at
                    // least 60 seconds of driving, and lap-based results need one completed lap.
                    // The steps below may override it.
                    bool bCanProcessResult = telemetry.TuningResults.IsFromTimeBasedLaps ? telemetry.TuningResults.ElapsedDrivingTime >= 60 : telemetry.TuningResults.CompletedLapCount > 0;
                    bool bAutoProcess = false;

                    bool bWasCompleted;
                    bool bMinCompleted;

                    if (_currentTune.TuningMode == TuningModes.Chassis)
                    {
                        if (_currentTune.TuningStep_Chassis == TuningSteps_Chassis.TrackAnalysis)
                        {
                            // The previous completion state is read from the tick label before it
                            // is updated. The audio therefore plays only on the transition from
                            // incomplete to complete.
                            bWasCompleted = lblTrackAnalysisCompleteOneLapX.IsVisible;

                            // In race-time mode the minimum is seconds of driving, otherwise it is
                            // laps. For example, with _requestedLapCount null one lap is required,
                            // and with it set to 3 three laps are required.
                            int iMinRequired = _bUsingRaceTimeOnly ? 120 : _requestedLapCount ?? 1;

                            bMinCompleted = _bUsingRaceTimeOnly ? telemetry.TuningResults.ElapsedDrivingTime >= iMinRequired : telemetry.TuningResults.CompletedLapCount >= iMinRequired;

                            lblTrackAnalysisCompleteOneLap.IsVisible = !bMinCompleted;
                            lblTrackAnalysisCompleteOneLapX.IsVisible = bMinCompleted;

                            if (lblTrackAnalysisCompleteOneLapX.IsVisible && !bWasCompleted)
                            {
                                PlayCompletedAudio();
                            }

                            if (_bAllowAutoProcess && bMinCompleted)
                                bAutoProcess = true;
                        }
                        else if (_currentTune.TuningStep_Chassis == TuningSteps_Chassis.RideHeight)
                        {
                            bWasCompleted = lblRideHeightCompleteOneLapX.IsVisible;

                            int iMinRequired = _bUsingRaceTimeOnly ? 120 : _requestedLapCount ?? 1;

                            bMinCompleted = _bUsingRaceTimeOnly ? telemetry.TuningResults.ElapsedDrivingTime >= iMinRequired : telemetry.TuningResults.CompletedLapCount >= iMinRequired;

                            lblRideHeightCompleteOneLap.IsVisible = !bMinCompleted;
                            lblRideHeightCompleteOneLapX.IsVisible = bMinCompleted;

                            if (lblRideHeightCompleteOneLapX.IsVisible && !bWasCompleted)
                            {
                                PlayCompletedAudio();
                            }

                            if (_bAllowAutoProcess && bMinCompleted)
                                bAutoProcess = true;
                        }
                        else if (_currentTune.TuningStep_Chassis == TuningSteps_Chassis.Suspension)
                        {
                            bWasCompleted = lblSuspensionCompleteTwoPlusLapsX.IsVisible;

                            // Suspension needs more data than the other chassis steps by default:
                            // 180 seconds of driving or two laps.
                            int iMinRequired = _bUsingRaceTimeOnly ? 180 : _requestedLapCount ?? 2;

                            bMinCompleted = _bUsingRaceTimeOnly ? telemetry.TuningResults.ElapsedDrivingTime >= iMinRequired : telemetry.TuningResults.CompletedLapCount >= iMinRequired;

                            lblSuspensionCompleteTwoPlusLaps.IsVisible = !bMinCompleted;
                            lblSuspensionCompleteTwoPlusLapsX.IsVisible = bMinCompleted;

                            if (lblSuspensionCompleteTwoPlusLapsX.IsVisible && !bWasCompleted)
                            {
                                PlayCompletedAudio();
                            }

                            if (_bAllowAutoProcess && bMinCompleted)
                                bAutoProcess = true;
                        }
                        else if (_currentTune.TuningStep_Chassis == TuningSteps_Chassis.Brakes)
                        {
                            bWasCompleted = lblBrakingCompleteHotLapX.IsVisible;

                            int iMinRequired = _bUsingRaceTimeOnly ? 120 : _requestedLapCount ?? 1;

                            bMinCompleted = _bUsingRaceTimeOnly ? telemetry.TuningResults.ElapsedDrivingTime >= iMinRequired : telemetry.TuningResults.CompletedLapCount >= iMinRequired;

                            lblBrakingCompleteHotLap.IsVisible = !bMinCompleted;
                            lblBrakingCompleteHotLapX.IsVisible = bMinCompleted;

                            // Unlike the other steps, this audio depends on hard braking having
                            // been seen, not on a transition. It plays on each lap change while
                            // both conditions hold.
                            if (lblBrakingCompleteHotLapX.IsVisible && _bHardBraking)
                            {
                                PlayCompletedAudio();
                            }

                            // Results cannot be processed until a hard stop has been recorded,
                            // even if enough laps are done.
                            if (!_bHardBraking)
                                bCanProcessResult = false;

                            if (_bAllowAutoProcess && bMinCompleted)
                                bAutoProcess = true;
                        }
                    }
                    else if (_currentTune.TuningMode == TuningModes.Gears)
                    {
                        // In gearing mode any positive driving time allows processing.
                        if (telemetry.TuningResults.ElapsedDrivingTime > 0)
                        {
                            bCanProcessResult = true;
                        }
                    }
                    else if (_currentTune.TuningMode == TuningModes.Initial)
                    {
                        // Initial mode keeps whatever the checklist at the end of UpdateDisplay
                        // last set, so this lap-change path does not override it.
                        bCanProcessResult = btnProcess.IsEnabled;
                    }

                    btnProcess.IsEnabled = bCanProcessResult;

                    // _bAllowAutoProcess is cleared before the call, so automatic processing fires
                    // at most once until something sets the flag again.
                    if (bCanProcessResult && bAutoProcess)
                    {
                        _bAllowAutoProcess = false;
                        ProcessResult_Clicked(this, EventArgs.Empty);
                    }
                });
            }
            else if (telemetry.SessionInfo.RaceState == RaceStates.Racing && telemetry.Player.CurrentLapNum > 0)
            {
                // Runs for the updates between lap changes, and only while racing on a started
                // lap.
                bool bRefreshHardBraking = false;
                if (_currentTune.TuningMode == TuningModes.Chassis &&
                    _currentTune.TuningStep_Chassis == TuningSteps_Chassis.Brakes)
                {
                    // evaluate user behavior to set hardbraking hint
                    if (!_bHardBraking && telemetry.Car.SpeedKPH >= 60 && telemetry.Car.BrakePct >= 95)
                    {
                        // Hard braking means at least 60 km/h with at least 95% brake. Once set,
                        // it stays latched until _if_OnReset clears it. bRefreshHardBraking limits
                        // the label update to that one transition.
                        _bHardBraking = true;
                        bRefreshHardBraking = true;
                    }
                }

                Device.BeginInvokeOnMainThread(() =>
                {
                    if (bRefreshHardBraking)
                    {
                        // display the hardbraking message
                        lblHardBraking.IsVisible = !_bHardBraking;
                        lblHardBrakingX.IsVisible = _bHardBraking;

                    }

                    // A running lap time shows the lap number. Otherwise time-based sessions show
                    // driving time truncated to whole seconds, for example 125.7 becomes 125,
                    // shown as "00:02:05".
                    if (telemetry.Player.CurrentLap.LapTime > 0)
                    {
                        lblProcessing.Text = "Lap " + telemetry.Player.CurrentLapNum + " in progress..";
                    }
                    else if(telemetry.TuningResults.IsFromTimeBasedLaps && telemetry.SessionInfo.ElapsedSessionTime > 0)
                    {
                        lblProcessing.Text = "Driving Time " + TimeSpan.FromSeconds((int)telemetry.TuningResults.ElapsedDrivingTime).ToString(); 
                    }

                    // This mid-lap enable needs strictly more than 60 seconds of driving plus at
                    // least one completed lap. It only ever turns the button on.
                    if (_currentTune.TuningMode == TuningModes.Chassis &&
                        telemetry.TuningResults.IsFromTimeBasedLaps &&
                        telemetry.TuningResults.ElapsedDrivingTime > 60 &&
                        telemetry.TuningResults.CompletedLapCount > 0)
                    {
                        // if the tool is waiting for a set amount of time
                        // that is user specified
                        // enable it when the time has been reached, and 
                        // a lap has been completed.
                        if (!btnProcess.IsEnabled)
                        {
                            btnProcess.IsEnabled = true;
                        }
                    }

                    if (_currentTune.TuningMode == TuningModes.Gears)
                    {
                        // Speed is converted to mph for imperial units, for example 200 km/h ×
                        // 0.621371 = 124.27, shown as 124.
                        lblGearingTopSpeedValue.Text = Math.Round(_currentTune.UserParams.Units == Units.Imperial ? telemetry.TuningResults.TopSpeedKPH * 0.621371M : telemetry.TuningResults.TopSpeedKPH).ToString();

                        if (telemetry.TuningResults.ElapsedDrivingTime > 0)
                        {
                            if (!btnProcess.IsEnabled)
                            {
                                btnProcess.IsEnabled = true;
                            }
                        }
                    }
                });
            }

            // The initial-tune checklist is evaluated on every update that gets this far, not just
            // on lap changes. It posts UI work only when the gear count, limiter state or coast
            // state changes.
            if ((gridInit.IsVisible))
            {
                // Lift-and-coast counts as done only once a positive rolling circumference has
                // been measured over at least 150 samples.
                int iMinRollingSamples = 150;

                if (_lastGear != telemetry.TuningResults.NumGears ||
                    _bHitLimiter != telemetry.TuningResults.WasLimiterHit ||
                    _bLiftAndCoast != (telemetry.TuningResults.RollingCircumferenceM > 0 && telemetry.TuningResults.RollingCircumferenceSamples >= iMinRollingSamples))
                {
                    _lastGear = telemetry.TuningResults.NumGears;
                    _bHitLimiter = telemetry.TuningResults.WasLimiterHit;
                    _bLiftAndCoast = telemetry.TuningResults.RollingCircumferenceM > 0 && telemetry.TuningResults.RollingCircumferenceSamples >= iMinRollingSamples;

                    Device.BeginInvokeOnMainThread(() =>
                    {
                        lblTestGears.Text = telemetry.TuningResults.NumGears.ToString();

                        // The tick labels are read before they are updated, so a tick sounds only
                        // when the rev-limit or coast item newly becomes done.
                        bool bPlayTick = false;
                        if(((lblTestRevLimitX.IsVisible == false) && _bHitLimiter == true) || 
                            ((lblTestCoastX.IsVisible == false) && _bLiftAndCoast == true))
                        {
                            bPlayTick = true;
                        }

                        lblTestRevLimit.IsVisible = !_bHitLimiter;
                        lblTestRevLimitX.IsVisible = _bHitLimiter;

                        lblTestCoast.IsVisible = !_bLiftAndCoast;
                        lblTestCoastX.IsVisible = _bLiftAndCoast;

                        // Processing needs at least four gears, a limiter hit and a valid coast
                        // sample. While enabled, any change to a tracked value plays the
                        // completion sound instead of the tick.
                        btnProcess.IsEnabled = _lastGear >= 4 && _bHitLimiter && _bLiftAndCoast;

                        if (btnProcess.IsEnabled)
                        {
                            PlayCompletedAudio();
                        }
                        else if (bPlayTick)
                        {
                            PlayTickAudio();

                        }
                    });
                }
            }
        }

        /// <summary>
        /// UpdateDisplay must run before _lastLap is overwritten, because its lap-change test
        /// compares against the previous update's lap.
        /// </summary>
        private void _if_OnUpdate(object sender, TelemetryUpdatedEventArgs e)
        {
            UpdateDisplay(e.Telemetry);

            _lastTelemetry = e.Telemetry;
            _lastLap = e.Telemetry.Player.CurrentLapNum;
        }

        /// <summary>
        /// Resets the per-session trackers so the next packet is evaluated from scratch. With
        /// _lastLap at 0, a lap-0 packet does not enter the lap-change block. The wrong-car,
        /// race-time, auto-process and telemetry-received flags are left as they are.
        /// </summary>
        private void _if_OnReset(object sender, EventArgs e)
        {
            _lastTelemetry = null;
            _lastLap = 0;
            _lastGear = 0;
            _lapStarted = false;
            _bLiftAndCoast = false;
            _bHitLimiter = false;
            _bHardBraking = false;
            _bHasPlayedCompleted = false;

            Device.BeginInvokeOnMainThread(() =>
            {
                lblProcessing.Text = "Session has been restarted..";
            });
        }

        /// <summary>
        /// An open listening port means the reader is waiting for data, so the screen is kept
        /// awake. Otherwise an error message is shown if one was supplied, a stop message if not,
        /// and the screen is allowed to sleep again.
        /// </summary>
        private void _if_OnInterfaceStatusUpdate(object sender, InterfaceStatusEventArgs e)
        {
            Device.BeginInvokeOnMainThread(() =>
            {
                if (e.IsListeningPortOpen)
                {
                    lblProcessing.Text = "Waiting for session to start..";
                    DeviceDisplay.KeepScreenOn = true;
                }
                else
                {
                    if (!string.IsNullOrEmpty(e.ErrorMessage))
                    {
                        lblProcessing.Text = "Error: " + e.ErrorMessage;
                    }
                    else
                        lblProcessing.Text = "Telemetry reader has stopped.";
                    DeviceDisplay.KeepScreenOn = false;
                }
            });
        }

        /// <summary>
        /// Both the manual Process button and the automatic path in UpdateDisplay arrive here.
        /// </summary>
        private void ProcessResult_Clicked(object sender, EventArgs e)
        {
            ApplyTelemetryToTune();
        }

        /// <summary>
        /// Initial mode returns to the main page, chassis mode shows the partial tune results, and
        /// every other mode goes back to the tune menu.
        /// </summary>
        private void Cancel_Clicked(object sender, EventArgs e)
        {
            if (_currentTune.TuningMode == TuningModes.Initial)
            {
                Xamarin.Forms.Application.Current.MainPage = new MainPage();
            }
            else if (_currentTune.TuningMode == TuningModes.Chassis)
            {
                Xamarin.Forms.Application.Current.MainPage = new TuneResultsForm(_currentTune, TuneResultsForm.TuneState.PartialTune);
            }
            else if (_currentTune.TuningMode == TuningModes.Gears)
            {
                Xamarin.Forms.Application.Current.MainPage = new TuneMenuPage(_currentTune);
            }
            else
                Xamarin.Forms.Application.Current.MainPage = new TuneMenuPage(_currentTune);
        }
    }
}
