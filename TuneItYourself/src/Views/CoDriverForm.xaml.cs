/*
 * Shows a live telemetry dashboard of lap times, race time, gear, speed and a red background on
 * tyre slip. The constructor picks a game-specific telemetry reader, OnAppearing attaches the
 * page's handlers and starts it, and OnDisappearing stops it and detaches them. The reader's
 * status, reset and update events drive the UI. Each handler marshals its label changes onto the
 * main thread. A connect panel stays visible until the first update arrives, and then the
 * co-driver panel replaces it.
 */
using System;
using System.Linq;

using Xamarin.Forms;
using Xamarin.Essentials;

using TelemetryEngine.Telemetry;
using TelemetryEngine.Extensions;

using TuningEngine.Enums;


namespace TuneItYourself.Views
{
    public partial class CoDriverForm : ContentPage
    {
        /// <summary>
        /// Built once per page instance from App.GameInterface; started and stopped on each
        /// appearance of the page.
        /// </summary>
        private TelemetryInterfaces.IInterfaceReader _interfaceReader;

        /// <summary>
        /// Cached from settings in OnAppearing so that speed formatting does not read settings on
        /// every telemetry frame.
        /// </summary>
        private Units _units;

        /// <summary>
        /// Original page background, saved so the slip highlight can be reverted to it.
        /// </summary>
        private Color _bgColor;

        /// <summary>
        /// Tracks which label set UpdateDisplayMode last showed, so UpdateDisplay switches mode
        /// only when the session flag disagrees with it.
        /// </summary>
        private bool _bRaceTimeOnly;

        public string PageTitle { get; set; } = "Co-Driver";


        public CoDriverForm()
        {
            InitializeComponent();

            this.BindingContext = this;

            // Captured before any telemetry can turn the background red.
            _bgColor = layoutPage.BackgroundColor;

            // FH5 uses the FH4 reader and FM8 its own; any other game falls back to FM7.
            if (App.GameInterface == GameIDs.FH4)
            {
                // Every reader is created with CaptureRawTelemetry, so only the reader type varies
                // by game.
                _interfaceReader = new TelemetryInterfaces.FH4.TelemetryReader_FH4(
                    TelemetryInterfaces.InterfaceReaderOptions.CaptureRawTelemetry
                    );
            }
            else if (App.GameInterface == GameIDs.FH5)
            {
                _interfaceReader = new TelemetryInterfaces.FH4.TelemetryReader_FH4(
                    TelemetryInterfaces.InterfaceReaderOptions.CaptureRawTelemetry
                    );
            }
            else if (App.GameInterface == GameIDs.FM8)
            {
                _interfaceReader = new TelemetryInterfaces.FM8.TelemetryReader_FM8(
                    TelemetryInterfaces.InterfaceReaderOptions.CaptureRawTelemetry
                    );
            }
            else
            {
                _interfaceReader = new TelemetryInterfaces.FM7.TelemetryReader_FM7(
                    TelemetryInterfaces.InterfaceReaderOptions.CaptureRawTelemetry
                    ); ;
            }
        }


        protected override void OnAppearing()
        {
            // Handlers are attached here and detached in OnDisappearing, so they are not attached
            // twice when the page reappears.
            Connectivity.ConnectivityChanged += Connectivity_ConnectivityChanged;

            lblIPAddress.Text = Helpers.NetworkHelper.GetIPAddressString();

            // Always starts in lap-time mode; UpdateDisplay switches to race time later for
            // GameIDs.FH4 or GameIDs.FH5 sessions that set the flag.
            UpdateDisplayMode(false);

            var gHelper = new Helpers.GameInterfaceSelectorHelper();
            lblInterface.Text = gHelper.GetActivityIndicatorText(App.GameInterface);

            // Subscribed before Start, so events raised while the reader starts already reach the
            // page.
            _interfaceReader.OnInterfaceStatusUpdate += _if_OnInterfaceStatusUpdate;
            _interfaceReader.OnReset += _if_OnReset;
            _interfaceReader.OnUpdateUI += _if_OnUpdate;

            lblProcessing.Text = "Initialising network..";

            // Read before Start and on each appearance, so a units change made elsewhere takes
            // effect on return to this page.
            _units = App.SettingsSvc.Settings.Units;

            try
            {
                _interfaceReader.Start();
            }
            catch (Exception ex)
            {
                // A failed start is reported in lblProcessing, but the page still finishes
                // appearing.
                lblProcessing.Text = "Initialise network failed! " + ex.Message;
            }

            try
            {
                var assembly = System.Reflection.IntrospectionExtensions.GetTypeInfo(typeof(TuningInANutshellForm)).Assembly;

                System.IO.Stream stream;
                if (App.GameInterface == GameIDs.FH4)
                {
                    // If the resource name is absent, GetManifestResourceStream returns null and
                    // the StreamReader constructor throws, which the catch below absorbs.
                    stream = assembly.GetManifestResourceStream("TuneItYourself.Resources.SetupInstructionsFH4.html");
                }
                else if (App.GameInterface == GameIDs.FH5)
                {
                    stream = assembly.GetManifestResourceStream("TuneItYourself.Resources.SetupInstructionsFH5.html");
                }
                else if (App.GameInterface == GameIDs.FM8)
                {
                    stream = assembly.GetManifestResourceStream("TuneItYourself.Resources.SetupInstructionsFM8.html");
                }
                else
                {
                    stream = assembly.GetManifestResourceStream("TuneItYourself.Resources.SetupInstructionsFM7.html");
                }

                string setupInstructionsContent;
                using (var reader = new System.IO.StreamReader(stream))
                {
                    setupInstructionsContent = reader.ReadToEnd();
                }

            }
            catch (Exception)
            {
                // Dont crash coz we aint got no content.
            }

            base.OnAppearing();

            Services.PopupManager.BeginShowPopup(
                this,
                Services.PopupManager.CustomPopup.CoDriverInfo);

            Helpers.NetworkHelper.iOS14NetworkPermissionsTrigger();
        }


        protected override void OnDisappearing()
        {
            // Detached in the reverse order of OnAppearing. The status handler is removed before
            // Stop, so a status event raised by stopping no longer updates the page.
            Connectivity.ConnectivityChanged -= Connectivity_ConnectivityChanged;

            _interfaceReader.OnInterfaceStatusUpdate -= _if_OnInterfaceStatusUpdate;

            // The status handler turns keep-screen-on on while listening, so it is cleared here
            // when leaving the page.
            DeviceDisplay.KeepScreenOn = false;

            try
            {
                // Any exception from stopping is ignored, so the page can still close.
                _interfaceReader.Stop();
            }
            catch (Exception)
            {
                // Dont need to do anything.
            }

            _interfaceReader.OnReset -= _if_OnReset;
            _interfaceReader.OnUpdateUI -= _if_OnUpdate;

            base.OnDisappearing();
        }


        /// <summary>
        /// Returning true marks the back press as handled; Close_Clicked replaces the main page
        /// instead of popping navigation.
        /// </summary>
        protected override bool OnBackButtonPressed()
        {
            Close_Clicked(this, EventArgs.Empty);

            return true;
        }

        /// <summary>
        /// Toggles between two exclusive label sets: fastest, previous and current lap, or race
        /// time alone. It also records the choice in _bRaceTimeOnly.
        /// </summary>
        private void UpdateDisplayMode(bool bSetRaceTimeMode)
        {
            if (bSetRaceTimeMode)
            {
                lblFastestLapTitle.IsVisible = false;
                lblFastestLap.IsVisible = false;
                lblPreviousLapTitle.IsVisible = false;
                lblPreviousLap.IsVisible = false;
                lblCurrentLapTitle.IsVisible = false;
                lblCurrentLap.IsVisible = false;
                lblRaceTimeTitle.IsVisible = true;
                lblRaceTime.IsVisible = true;
                _bRaceTimeOnly = true;
            }
            else
            {
                lblFastestLapTitle.IsVisible = true;
                lblFastestLap.IsVisible = true;
                lblPreviousLapTitle.IsVisible = true;
                lblPreviousLap.IsVisible = true;
                lblCurrentLapTitle.IsVisible = true;
                lblCurrentLap.IsVisible = true;
                lblRaceTimeTitle.IsVisible = false;
                lblRaceTime.IsVisible = false;
                _bRaceTimeOnly = false;
            }
        }


        void Connectivity_ConnectivityChanged(object sender, ConnectivityChangedEventArgs e)
        {
            UpdateWifiConnectivityState();
        }


        void UpdateWifiConnectivityState()
        {
            // The profiles are read on the calling thread, and only the label changes run on the
            // main thread.
            var profiles = Connectivity.ConnectionProfiles;
            Device.BeginInvokeOnMainThread(() =>
            {
                if (profiles.Contains(ConnectionProfile.WiFi) || profiles.Contains(ConnectionProfile.Ethernet))
                {
                    lblIPAddress.Text = Helpers.NetworkHelper.GetIPAddressString();
                    // Takes lblProcessing's colour to undo the red set by the disconnected branch.
                    lblIPAddress.TextColor = lblProcessing.TextColor;
                }
                else
                {
                    // Any state without WiFi or Ethernet, including cellular only, counts as
                    // disconnected.
                    lblIPAddress.Text = "WiFi is disabled or not connected!";
                    lblIPAddress.TextColor = Color.Red;
                }
            });
        }


        private void UpdateDisplay(TelemetryEngine.Telemetry.Telemetry telemetry)
        {
            if (telemetry == null)
                return;

            // The three slip checks run before dispatching to the main thread, and each is true if
            // any of the four tyres reports that kind of slip.
            bool bDriverSlip = telemetry.Car.FrontLeft.FM7_IsTyreSlipping_TuneDriver ||
                               telemetry.Car.FrontRight.FM7_IsTyreSlipping_TuneDriver ||
                               telemetry.Car.RearLeft.FM7_IsTyreSlipping_TuneDriver ||
                               telemetry.Car.RearRight.FM7_IsTyreSlipping_TuneDriver;

            bool bDiffSlip = telemetry.Car.FrontLeft.FM7_IsTyreSlipping_TuneDiff ||
                             telemetry.Car.FrontRight.FM7_IsTyreSlipping_TuneDiff ||
                             telemetry.Car.RearLeft.FM7_IsTyreSlipping_TuneDiff ||
                             telemetry.Car.RearRight.FM7_IsTyreSlipping_TuneDiff;

            bool bChassisSlip = telemetry.Car.FrontLeft.IsTyreSlipping ||
                                telemetry.Car.FrontRight.IsTyreSlipping ||
                                telemetry.Car.RearLeft.IsTyreSlipping ||
                                telemetry.Car.RearRight.IsTyreSlipping;

            Device.BeginInvokeOnMainThread(() =>
            {
                // Hide/Show the Race Time
                if (App.GameInterface == GameIDs.FH4 ||
                    App.GameInterface == GameIDs.FH5)
                {
                    // Switches mode only when the flag and the current mode disagree, so repeated
                    // frames with the same flag cause no relayout.
                    if (!_bRaceTimeOnly && telemetry.SessionInfo.SessionInfoFlags.HasFlag(SessionInfoFlags.SessionUsesRaceTimeGeneratedLaps))
                    {
                        UpdateDisplayMode(true);
                    }
                    else if (_bRaceTimeOnly && !telemetry.SessionInfo.SessionInfoFlags.HasFlag(SessionInfoFlags.SessionUsesRaceTimeGeneratedLaps))
                    {
                        UpdateDisplayMode(false);
                    }
                }

                // Update Fastest Lap
                if ((telemetry.Player.SessionBestLap?.LapTime ?? 0) <= 0)
                {
                    lblFastestLap.Text = "-:--.---";
                }
                else
                {
                    lblFastestLap.Text = telemetry.Player.SessionBestLap.LapTime.ToLapTimeString();
                }

                // Update Last Lap
                if ((telemetry.Player.LastLap?.LapTime ?? 0) <= 0)
                {
                    lblPreviousLap.Text = "-:--.---";
                }
                else
                {
                    lblPreviousLap.Text = telemetry.Player.LastLap.LapTime.ToLapTimeString();
                }

                // Update Current Lap
                if ((telemetry.Player.CurrentLap?.LapTime ?? 0) <= 0)
                {
                    lblCurrentLap.Text = "-:--.---";
                }
                else
                {
                    lblCurrentLap.Text = telemetry.Player.CurrentLap?.LapTime.ToLapTimeString();
                }

                // Update Race Time
                if (telemetry.SessionInfo.ElapsedSessionTime <= 0)
                {
                    lblRaceTime.Text = "-:--.---";
                }
                else
                {
                    lblRaceTime.Text = telemetry.SessionInfo.ElapsedSessionTime.ToLapTimeString();
                }

                // Update Gear
                lblGear.Text = telemetry.Car.Gear == 0 ? "N" : 
                               telemetry.Car.Gear < 0 ? "R" : 
                               telemetry.Car.Gear.ToString();


                // Update Speed
                lblSpeed.Text = _units == Units.Imperial ?
                    ((int)(telemetry.Car.SpeedKPH * 0.621371m)).ToString() + " mph" :
                    ((int)telemetry.Car.SpeedKPH).ToString() + " km/h";


                // Red while any slip flag is set; otherwise the saved background is restored.
                layoutPage.BackgroundColor = bChassisSlip || bDriverSlip || bDiffSlip ?
                    Color.Red : _bgColor;
            });
        }


        private void _if_OnUpdate(object sender, TelemetryInterfaces.TelemetryUpdatedEventArgs e)
        {
            // The frame that triggers the panel swap is not drawn. Drawing starts with the next
            // frame, once layoutConnect is hidden.
            if (layoutConnect.IsVisible)
            {
                // It's time to hide the connect panel

                Device.BeginInvokeOnMainThread(() =>
                {
                    layoutConnect.IsVisible = false;
                    layoutCoDriver.IsVisible = true;
                });
            }
            else
            {
                UpdateDisplay(e.Telemetry);
            }
        }

        

        /// <summary>
        /// Clears the lap labels, gear and speed to their idle text and removes any slip highlight.
        /// The race time label is left unchanged.
        /// </summary>
        private void _if_OnReset(object sender, EventArgs e)
        {
            Device.BeginInvokeOnMainThread(() =>
            {
                lblFastestLap.Text = "-:--.---";
                lblPreviousLap.Text = "-:--.---";
                lblCurrentLap.Text = "-:--.---";
                lblGear.Text = "N";
                lblSpeed.Text = _units == Units.Imperial ? "0 mph" : "0 km/h";
                layoutPage.BackgroundColor = _bgColor;
            });
        }


        private void _if_OnInterfaceStatusUpdate(object sender, 
            TelemetryInterfaces.CustomEventArgs.InterfaceStatusEventArgs e)
        {
            Device.BeginInvokeOnMainThread(() =>
            {
                // A closed port brings back the connect panel. It shows the reader's error message
                // if one was given, or else a generic stopped message.
                if (!e.IsListeningPortOpen)
                {
                    /// Telemetry interface is not open for listening
                    /// so we'll show the panel telling the user this is the case
                    layoutConnect.IsVisible = true;

                    layoutCoDriver.IsVisible = false;

                    if (!String.IsNullOrEmpty(e.ErrorMessage))
                    {
                        lblProcessing.Text = "Error: " + e.ErrorMessage;
                    }
                    else
                    {
                        lblProcessing.Text = "Telemetry reader has stopped.";
                    }

                    DeviceDisplay.KeepScreenOn = false;
                }
                else
                {
                    lblProcessing.Text = "Waiting to receive telemetry..";

                    // The screen is kept on only while the port is open and listening.
                    DeviceDisplay.KeepScreenOn = true;
                }
            });

        }


        void Close_Clicked(object sender, EventArgs e)
        {
            // Leaves the page by replacing the whole main page with a new MainPage.
            Application.Current.MainPage = new MainPage();
        }
    }
}
