/*
 * Drives the page where the user drives the car while game telemetry is collected for the current
 * tuning step. The constructor chooses the step text, which input grid is shown and which
 * telemetry reader is used, based on the tune's mode, chassis step and game. OnAppearing may first
 * ask for a lap count, then subscribes to connectivity and reader events and starts the reader.
 * OnDisappearing detaches those handlers and stops the reader. The private fields hold lap, gear,
 * flag and last-telemetry state for the reader event handlers this class subscribes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using TelemetryInterfaces;
using Rg.Plugins.Popup.Services;
using Xamarin.Essentials;
using TuneItYourself.Services;
using TuneItYourself.Models;
using TuneItYourself.Helpers;
using TuningEngine.Enums;

namespace TuneItYourself.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class GatherTelemetryForm : ContentPage
    {
        private IInterfaceReader _interfaceReader;
        private CurrentTune _currentTune;

        private bool _bUsingRaceTimeOnly;
        private int _lastLap;
        private bool _lapStarted;
        private int _lastGear;

        private bool _bHitLimiter;
        private bool _bLiftAndCoast;
        private bool _bHardBraking;
        private bool _bWrongCarDisplayed;

        private bool _bTelemetryReceived;

        private bool _bHasPlayedCompleted;

        private TelemetryEngine.Telemetry.Telemetry _lastTelemetry;

        /// <summary>
        /// Read from settings with null-conditional access, so it is false when the settings
        /// service or its settings are absent.
        /// </summary>
        private bool _bAllowAutoProcess;
        public string PageTitle { get; set; } = "Vehicle Data Collection";

        /// <summary>
        /// Null means no lap count was chosen, either because the prompt was not shown or because
        /// it was dismissed.
        /// </summary>
        private int? _requestedLapCount = null;

        /// <summary>
        /// Starts with a fresh CurrentTune so the page can be built without a caller-supplied tune.
        /// </summary>
        public GatherTelemetryForm() : this(new CurrentTune()) { }

        public GatherTelemetryForm(CurrentTune currentTune)
        {
            _currentTune = currentTune;

            _bAllowAutoProcess = App.SettingsSvc?.Settings?.EnableAutoProcessTelemetry == true;

            InitializeComponent();

            BindingContext = this;

            // Processing starts disabled and is not re-enabled anywhere in this constructor.
            btnProcess.IsEnabled = false;

            if (currentTune.TuningMode == TuningModes.Initial)
            {
                lblStep.Text = "Vehicle Check";
                // Speed bounds follow the user's units: Imperial gives 20 mph and 60 mph, anything
                // else gives 30 km/h and 100 km/h.
                lblStepDesc.Text = "Take your vehicle for a test drive.\r\nChange through each gear, revving out the first 2 gears as far as possible.\r\nRelease the throttle and coast in a straight line for 5 seconds between " + (_currentTune.UserParams.Units == Units.Imperial ? "20 mph" : "30 km/h") + " and " + (_currentTune.UserParams.Units == Units.Imperial ? "60 mph" : "100 km/h") + ".\r\n";
                gridInit.IsVisible = true;
                btnProcess.Text = "Done";
                lblSuspensionHint.IsVisible = false;
            }
            else if (currentTune.TuningMode == TuningModes.Gears)
            {
                lblStep.Text = "Gear Ratio Check";

                lblStepDesc.Text = "Complete a session where you are able to maximise your speed on the longest straight.";
                gridGearing.IsVisible = true;
            }
            else
            {
                // If the tune yields no label or description, placeholder text is shown instead.
                lblStep.Text = _currentTune?.GetStepLabel(_currentTune.TuningStep_Chassis) ?? "Telemetry Gathering Step Name";
                lblStepDesc.Text = _currentTune?.GetStepDesc(_currentTune.TuningStep_Chassis) ?? "Telemetry Gathering Step Description";
                gridInit.IsVisible = false;
                // Exactly one of these four grids is shown when the chassis step matches it; any
                // other step leaves all four hidden.
                gridTrackAnalysis.IsVisible = _currentTune.TuningStep_Chassis == TuningSteps_Chassis.TrackAnalysis;
                gridRideHeight.IsVisible = _currentTune.TuningStep_Chassis == TuningSteps_Chassis.RideHeight;
                gridSuspension.IsVisible = _currentTune.TuningStep_Chassis == TuningSteps_Chassis.Suspension;
                gridBraking.IsVisible = _currentTune.TuningStep_Chassis == TuningSteps_Chassis.Brakes;
            }

            if (_currentTune.UserParams.GameID == GameIDs.FH4)
            {
                lblSuspensionHint.Text = "Hint: More time spent driving increases accuracy";
                lblWrongCarDemo.Text = "** DEMO MODE SUPPORTS " + App.DemoCarName_FH4 + " ONLY **";
                _interfaceReader = new TelemetryInterfaces.FH4.TelemetryReader_FH4(TelemetryInterfaces.InterfaceReaderOptions.PLAY);
            }
            else if (_currentTune.UserParams.GameID == GameIDs.FH5)
            {
                lblSuspensionHint.Text = "Hint: More time spent driving increases accuracy";
                lblWrongCarDemo.Text = "** DEMO MODE SUPPORTS " + App.DemoCarName_FH5 + " ONLY **";
                // FH5 is read with the same FH4 reader class that FH4 uses, only the demo car name
                // differs.
                _interfaceReader = new TelemetryInterfaces.FH4.TelemetryReader_FH4(TelemetryInterfaces.InterfaceReaderOptions.PLAY);
            }
            else if (_currentTune.UserParams.GameID == GameIDs.FM8)
            {
                lblSuspensionHint.Text = "Hint: Completing additional laps can increase accuracy";
                lblSuspensionHint.IsVisible = false;
                lblWrongCarDemo.Text = "** DEMO MODE SUPPORTS " + App.DemoCarName_FM8 + " ONLY **";
                _interfaceReader = new TelemetryInterfaces.FM8.TelemetryReader_FM8(TelemetryInterfaces.InterfaceReaderOptions.PLAY);
            }
            else
            {
                lblSuspensionHint.Text = "Hint: Completing additional laps can increase accuracy";
                lblSuspensionHint.IsVisible = false;
                lblWrongCarDemo.Text = "** DEMO MODE SUPPORTS " + App.DemoCarName_FM7 + " ONLY **";
                _interfaceReader = new TelemetryInterfaces.FM7.TelemetryReader_FM7(TelemetryInterfaces.InterfaceReaderOptions.PLAY);
            }
        }

        protected override async void OnAppearing()
        {
            // The lap prompt appears only for FM7 or FM8, in chassis mode, on any step except
            // brakes.
            if ((_currentTune.UserParams.GameID == GameIDs.FM7 || _currentTune.UserParams.GameID == GameIDs.FM8) && _currentTune.TuningMode == TuningModes.Chassis && _currentTune.TuningStep_Chassis != TuningSteps_Chassis.Brakes)
            {
                // Suspension needs at least two laps and the other steps at least one; five
                // consecutive options are offered from that minimum.
                int minLaps = _currentTune.TuningStep_Chassis == TuningSteps_Chassis.Suspension ? 2 : 1;

                var lapOptions = new List<string>();
                for (int i = minLaps; i < minLaps + 5; i++)
                {
                    // For a suspension step this builds "2 laps (default)", "3 laps", "4 laps", "5
                    // laps", "6 laps".
                    string option = i == 1 ? "1 lap" : $"{i} laps";
                    if (i == minLaps) option += " (default)";
                    lapOptions.Add(option);
                }

                var result = await PopupManager.ShowActionSheet(this, "How many laps do you want to do?", "Hint: More laps result in more accurate tunes", lapOptions);

                if (!string.IsNullOrEmpty(result))
                {
                    int selectedIndex = lapOptions.IndexOf(result);
                    // Maps the chosen text back to a count, for example "4 laps" at index 2 plus
                    // minLaps 2 gives 4. An unlisted result gives index -1, and Math.Max then
                    // keeps the count at least 1.
                    int lapsSelected = selectedIndex + minLaps;
                    _requestedLapCount = Math.Max(1, lapsSelected);
                }
            }

            // Passes false because OnAppearing already runs on the UI thread, so no main-thread
            // dispatch is needed.
            UpdateTargetLabels(false);

            Connectivity.ConnectivityChanged += Connectivity_ConnectivityChanged;

            var giSelectorHelper = new GameInterfaceSelectorHelper();
            lblInterface.Text = giSelectorHelper.GetActivityIndicatorText(App.GameInterface);
            UpdateWifiConnectivityState();
            lblProcessing.Text = "Initialising network..";

            // Handlers are attached before Start so that early status, reset and update events are
            // not missed.
            _interfaceReader.OnInterfaceStatusUpdate += _if_OnInterfaceStatusUpdate;
            _interfaceReader.OnReset += _if_OnReset;
            _interfaceReader.OnUpdateUI += _if_OnUpdate;
            try
            {
                _interfaceReader.Start();
            }
            catch (Exception ex)
            {
                // If Start throws, the error is shown and the process button is hidden so
                // processing cannot be attempted.
                lblProcessing.Text = "Initialise network failed! " + ex.Message;
                btnProcess.IsVisible = false;
            }
            base.OnAppearing();

            // Don't await this
            if (_currentTune.TuningMode == TuningModes.Gears)
                PopupManager.BeginShowPopup(this, PopupManager.CustomPopup.GearTuningInfo);

            else if (_currentTune.TuningMode == TuningModes.Chassis)
                PopupManager.BeginShowPopupForNextChassisStep(this, _currentTune.TuningStep_Chassis);

            // Called after the reader has started.
            NetworkHelper.iOS14NetworkPermissionsTrigger();
        }

        protected override void OnDisappearing()
        {
            Connectivity.ConnectivityChanged -= Connectivity_ConnectivityChanged;

            _interfaceReader.OnInterfaceStatusUpdate -= _if_OnInterfaceStatusUpdate;

            // Turns off the screen keep-awake setting when leaving the page.
            DeviceDisplay.KeepScreenOn = false;

            try
            {
                // Errors from Stop are ignored so the remaining handlers are still detached and
                // the base method still runs.
                _interfaceReader.Stop();
            }
            catch (Exception) { }

            _interfaceReader.OnReset -= _if_OnReset;
            _interfaceReader.OnUpdateUI -= _if_OnUpdate;
            base.OnDisappearing();
        }

        /// <summary>
        /// Always returns true, so the hardware back button never pops the page by itself. It only
        /// runs the cancel path when the cancel button is visible.
        /// </summary>
        protected override bool OnBackButtonPressed()
        {
            if (btnCancel.IsVisible)
            {
                Cancel_Clicked(this, EventArgs.Empty);
            }
            return true;
        }

        private void Connectivity_ConnectivityChanged(object sender, ConnectivityChangedEventArgs e)
        {
            UpdateWifiConnectivityState();
        }

        private void UpdateWifiConnectivityState()
        {
            // Profiles are read on the calling thread and only the label updates are marshalled to
            // the main thread, since connectivity events may arrive on another thread.
            var profiles = Connectivity.ConnectionProfiles;

            Device.BeginInvokeOnMainThread(() =>
            {


                // Either WiFi or Ethernet counts as usable, because the device's local address is
                // shown for the game to send telemetry to.
                if (profiles.Contains(ConnectionProfile.WiFi) || profiles.Contains(ConnectionProfile.Ethernet))
                {
                    lblIPAddress.Text = NetworkHelper.GetIPAddressString();
                    // Copying the processing label's colour undoes the red warning colour after
                    // connectivity returns.
                    lblIPAddress.TextColor = lblProcessing.TextColor;
                }
                else
                {
                    lblIPAddress.Text = "WiFi is disabled or not connected!";
                    lblIPAddress.TextColor = Color.Red;
                }
            });
        }

        private void PlayTickAudio()
        {
            App.Audio.Play(AudioHelper.Sound.Beep);
        }

        private void PlayCompletedAudio()
        {
            // The flag makes the chime play only once while it remains set, even if completion is
            // reached repeatedly.
            if (!_bHasPlayedCompleted)
            {
                App.Audio.Play(AudioHelper.Sound.Chime);
                _bHasPlayedCompleted = true;
            }
        }

        /// <summary>
        /// The default true queues the label refresh on the main thread for callers off the UI
        /// thread. False runs it directly.
        /// </summary>
        private void UpdateTargetLabels(bool bInvoke = true)
        {
            if (bInvoke)
            {
                Device.BeginInvokeOnMainThread(() =>
                {
                    UpdateLapRequirementLabels();
                });
            }
            else
            {
                UpdateLapRequirementLabels();
            }
        }
    }
}
