/*
 * A Xamarin.Forms page that walks the user through setting up a Forza game to send telemetry and
 * then checks that telemetry really arrives. A three-value step field drives the page. It moves
 * from generic instructions, to game-specific HTML instructions read from embedded resources, to a
 * live test that starts a telemetry reader. Next and Back move between the steps, and going back
 * from the test stops the reader. Reader events and connectivity changes update labels only
 * through Device.BeginInvokeOnMainThread. Leaving the page unsubscribes from connectivity changes,
 * stops the reader and turns off keep-screen-on.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Reflection;
using System.IO;

using TelemetryInterfaces;
using TelemetryInterfaces.CustomEventArgs;
using TelemetryInterfaces.FH4;
using TelemetryInterfaces.FM7;

using Xamarin.Essentials;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

using TuningEngine.Enums;
using TuneItYourself.Services;
using TuneItYourself.Helpers;
using TuneItYourself.Models;

namespace TuneItYourself.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class ConnectionTestForm : ContentPage
    {
        /// <summary>
        /// Reader for the live test. StartInterface creates it, and StopInterface sets it back to
        /// null in its finally block.
        /// </summary>
        TelemetryInterfaces.IInterfaceReader _interfaceReader = null;
        /// <summary>
        /// Set when neither a WiFi nor an Ethernet profile is present. Next_Clicked reads it after
        /// starting the test to decide whether to show a network alert.
        /// </summary>
        bool _bWifiDisabled = false;
        public string PageTitle { get; set; } = "Connection Test";
        /// <summary>
        /// Starts as true. StartInterface sets it to true and StopInterface sets it to false, and
        /// the setter raises OnPropertyChanged so bindings against this page refresh.
        /// </summary>
        private bool _busy = true;
        public bool Busy { get => _busy; set { _busy = value; OnPropertyChanged(); } }

        /// <summary>
        /// Never explicitly initialised, so _step starts at RestartForza, the first member.
        /// </summary>
        enum InstructionStep
        {
            RestartForza,
            ConnectionSetup,
            ConnectionTest,
        }

        // Connection test
        InstructionStep _step;

        /// <summary>
        /// Game given by the caller or picked in GetGameInterface. Once it is non-null,
        /// GetGameInterface returns it without showing the picker again.
        /// </summary>
        GameIDs? _gameID = null;
        
        public ConnectionTestForm(GameIDs? gameID = null)
        {
            _gameID = gameID;

            InitializeComponent();

            // The page is its own binding source, which is what lets the Busy notifications reach
            // the XAML.
            BindingContext = this;

            lblStep.Text = "Verify game connection";
            lblStepDesc.Text = "Configure the game to send vehicle telemetry to this app.";
        }

        protected override void OnAppearing()
        {
            // Paired with the unsubscribe in OnDisappearing, so each appearance adds exactly one
            // handler.
            Connectivity.ConnectivityChanged += Connectivity_ConnectivityChanged;
            UpdateWifiConnectivityState();

            lblProcessing.Text = "Initialising network..";
            // With no argument this loads the generic instructions, which belong to the
            // RestartForza step.
            UpdateWebView();
            base.OnAppearing();
        }

        protected override void OnDisappearing()
        {
            Connectivity.ConnectivityChanged -= Connectivity_ConnectivityChanged;
            // Releases the keep-screen-on that _if_OnInterfaceStatusUpdate sets while the
            // listening port is open.
            DeviceDisplay.KeepScreenOn = false;
            StopInterface();
            base.OnDisappearing();
        }

        protected override bool OnBackButtonPressed()
        {
            // The hardware back button closes the whole page rather than stepping back through the
            // wizard. Returning true marks the press as handled.
            Close_Clicked(this, EventArgs.Empty);
            return true;
        }

        void Connectivity_ConnectivityChanged(object sender, ConnectivityChangedEventArgs e)
        {
            UpdateWifiConnectivityState();
        }

        void UpdateWifiConnectivityState()
        {
            // Profiles are read on the calling thread, and only the label and flag updates are
            // marshalled to the main thread.
            IEnumerable<ConnectionProfile> profiles = Connectivity.ConnectionProfiles;

            Device.BeginInvokeOnMainThread(() =>
            {
                // A wired Ethernet connection counts as connected just as WiFi does.
                if (profiles.Contains(ConnectionProfile.WiFi) || profiles.Contains(ConnectionProfile.Ethernet))
                {
                    _bWifiDisabled = false;

                    lblIPAddress.Text = TuneItYourself.Helpers.NetworkHelper.GetIPAddressString();
                    lblIPAddress.TextColor = lblProcessing.TextColor;
                }
                else
                {
                    _bWifiDisabled = true;

                    lblIPAddress.Text = "WiFi is disabled or not connected!";
                    lblIPAddress.TextColor = Color.Red;
                }

            });
        }

        void StartInterface()
        {
            // Replacing an existing reader first unsubscribes and stops it, so only one reader
            // feeds the page at a time.
            if (_interfaceReader != null)
                StopInterface();

            try
            {
                // FH5 shares the FH4 reader, FM8 has its own, and any other or null game ID falls
                // through to the FM7 reader.
                if (_gameID == GameIDs.FH4)
                {
                    _interfaceReader = new TelemetryReader_FH4(InterfaceReaderOptions.TcpClient);
                }
                else if(_gameID == GameIDs.FH5)
                {
                    _interfaceReader = new TelemetryReader_FH4(InterfaceReaderOptions.TcpClient);
                }
                else if(_gameID == GameIDs.FM8)
                {
                    _interfaceReader = new TelemetryInterfaces.FM8.TelemetryReader_FM8(InterfaceReaderOptions.TcpClient);
                }
                else
                {
                    _interfaceReader = new TelemetryReader_FM7(InterfaceReaderOptions.TcpClient);
                }

                // Handlers are attached before Start, so events raised once the reader runs reach
                // this page.
                _interfaceReader.OnInterfaceStatusUpdate += _if_OnInterfaceStatusUpdate;
                _interfaceReader.OnReset += _if_OnReset;
                _interfaceReader.OnUpdateUI += _if_OnUpdate;
                _interfaceReader.Start();

                // Start activity indicator
                Device.BeginInvokeOnMainThread(() =>
                {
                    this.Busy = true;
                    GameInterfaceSelectorHelper gameInterfaceSelectorHelper = new GameInterfaceSelectorHelper();
                    // A null game ID turns into the default GameIDs value here.
                    lblInterface.Text = gameInterfaceSelectorHelper.GetActivityIndicatorText(_gameID.GetValueOrDefault());
                });
                NetworkHelper.iOS14NetworkPermissionsTrigger();
            }
            catch (Exception ex)
            {
                Device.BeginInvokeOnMainThread(() =>
                {
                    lblProcessing.Text = "Initialise network failed! " + ex.Message;
                });
            }
        }

        void StopInterface()
        {
            if (_interfaceReader == null)
                return;

            try
            {
                _interfaceReader.OnInterfaceStatusUpdate -= _if_OnInterfaceStatusUpdate;
                _interfaceReader.OnReset -= _if_OnReset;
                _interfaceReader.OnUpdateUI -= _if_OnUpdate;
                // Any exception from Stop is swallowed. The finally block still clears Busy and
                // the reference, so the next StartInterface builds a fresh reader.
                _interfaceReader.Stop();
            }
            catch(Exception)
            {

            }
            finally
            {
                this.Busy = false;
                _interfaceReader = null;
            }

        }

        /// <summary>
        /// Update webpage that contains instructions
        /// </summary>
        /// <param name="gameID"></param>
        void UpdateWebView(GameIDs? gameID = null)
        {
            // Any failure leaves the web view showing its previous content. For example, a
            // resource that isn't found gives a null stream, and StreamReader throws on it.
            try
            {
                // Resources are looked up in the assembly that contains TuningInANutshellForm.
                var assembly = typeof(TuningInANutshellForm).GetTypeInfo().Assembly;

                Stream stream;
                // Null selects the generic page, and FH4, FH5 and FM8 each have their own page.
                // Any other value, FM7 included, falls through to the FM7 page.
                if(gameID == null)
                    stream = assembly.GetManifestResourceStream("TuneItYourself.Resources.SetupInstructions.html");
                else if (gameID == GameIDs.FH4)
                    stream = assembly.GetManifestResourceStream("TuneItYourself.Resources.SetupInstructionsFH4.html");
                else if (gameID == GameIDs.FH5)
                    stream = assembly.GetManifestResourceStream("TuneItYourself.Resources.SetupInstructionsFH5.html");
                else if (gameID == GameIDs.FM8)
                    stream = assembly.GetManifestResourceStream("TuneItYourself.Resources.SetupInstructionsFM8.html");
                else
                    stream = assembly.GetManifestResourceStream("TuneItYourself.Resources.SetupInstructionsFM7.html");

                string html = ""; // string of html

                using (var reader = new StreamReader(stream))
                {
                    html = reader.ReadToEnd();
                }
                
                HtmlWebViewSource htmlWebViewSource = new HtmlWebViewSource();
                htmlWebViewSource.Html = html;

                webView.Source = htmlWebViewSource;
            }
            catch (Exception)
            {

            }
        }

        void UpdateDisplay(TelemetryEngine.Telemetry.Telemetry telemetry)
        {
            if (telemetry == null)
                return;

            // Updates count only during the test step, so telemetry has no effect on the
            // instruction steps.
            if (_step != InstructionStep.ConnectionTest)
                return;

            Device.BeginInvokeOnMainThread(() =>
            {
                // The label's visibility works as a first-packet flag. The chime plays only while
                // the label is still hidden, and the label is shown below, so later updates stay
                // silent.
                if (!lblReceiveTelemetryX.IsVisible)
                    App.Audio.Play(Helpers.AudioHelper.Sound.Chime);

                activityIndicator.Color = Color.Green;
                lblProcessing.Text = "Connection Successful!";
                lblReceiveTelemetryX.IsVisible = true;

                // After a successful connection only Close remains, so the user cannot step back
                // into setup.
                btnBack.IsVisible = false;
            });
        }

        void _if_OnUpdate(object sender, TelemetryInterfaces.TelemetryUpdatedEventArgs e)
        {
            UpdateDisplay(e.Telemetry);
        }

        /// <summary>
        /// Subscribed and unsubscribed alongside the other events, but reset notifications change
        /// nothing on this page.
        /// </summary>
        void _if_OnReset(object sender, EventArgs e)
        {

        }

        void _if_OnInterfaceStatusUpdate(object sender, TelemetryInterfaces.CustomEventArgs.InterfaceStatusEventArgs e)
        {
            Device.BeginInvokeOnMainThread(() =>
            {
                // A closed port shows the reader's error text, or a generic stopped message when
                // none is given, and lets the screen sleep. An open port keeps the screen on while
                // waiting.
                if (e.IsListeningPortOpen == false)
                {
                    if (!string.IsNullOrEmpty(e.ErrorMessage))
                        lblProcessing.Text = "Error: " + e.ErrorMessage;
                    else
                        lblProcessing.Text = "Telemetry reader has stopped.";

                    DeviceDisplay.KeepScreenOn = false;
                }
                else
                {
                    lblProcessing.Text = "Waiting to receive telemetry..";
                    DeviceDisplay.KeepScreenOn = true;
                }
            });
        }

        async void Next_Clicked(object sender, EventArgs e)
        {
            // At the first step, Next picks or reuses a game and shows its instructions. At any
            // later step it starts the test.
            if (_step == InstructionStep.RestartForza)
            {
                GameIDs? gameID = await this.GetGameInterface();

                // Dismissing the picker leaves the wizard on the first step.
                if (gameID == null)
                    return;

                _step = InstructionStep.ConnectionSetup;
                btnBack.IsVisible = true;
                UpdateWebView(gameID);
            }
            else
            {
                // The reader starts before _step changes, so an update arriving in between is
                // dropped by UpdateDisplay.
                this.StartInterface();

                _step = InstructionStep.ConnectionTest;

                layoutHelp.IsVisible = false;
                layoutTest.IsVisible = true;

                btnNext.IsVisible = false;
                btnBack.IsVisible = true;
                btnClose.IsVisible = true;

                // The test still runs without a network; the alert only tells the user why nothing
                // may arrive.
                if(_bWifiDisabled == true)
                {
                    await PopupManager.ShowAlert(this, "Network Error", "No valid network connections were found. Please ensure that your WiFi is enabled and that your device is connected to your Wifi network.", "Ok");
                }
            }
        }

        async Task<GameIDs?> GetGameInterface()
        {
            if (_gameID != null)
                return _gameID;

            string txtFM7 = "Forza Motorsport 7";
            string txtFM8 = "Forza Motorsport 2023";
            string txtFH4 = "Forza Horizon 4";
            string txtFH5 = "Forza Horizon 5";

            var options = new List<string>() { txtFM7, txtFM8, txtFH4, txtFH5 };

            // The choice is matched against the display strings. A cancel, or any unmatched
            // result, leaves _gameID null, and Next_Clicked then stays on the first step.
            string result = await PopupManager.ShowActionSheet(this, "View setup instructions for", null, options);

            if (result == txtFM7)
                _gameID = GameIDs.FM7;
            else if (result == txtFM8)
                _gameID = GameIDs.FM8;
            else if (result == txtFH4)
                _gameID = GameIDs.FH4;
            else if (result == txtFH5)
                _gameID = GameIDs.FH5;


            // If changing the game interface update the current value
            if (_gameID != null && App.GameInterface != _gameID)
            {
                // The cast unwraps the nullable, which the check above has just confirmed is
                // non-null. The setting is saved first, and App.GameInterface is then copied from
                // it.
                App.SettingsSvc.Settings.LastGameInterface = (GameIDs)_gameID;
                App.SettingsSvc.Save();
                App.GameInterface = App.SettingsSvc.Settings.LastGameInterface;
            }

            return _gameID;
        }

        void Back_Clicked(object sender, EventArgs e)
        {
            // From the test, Back returns to the same game's setup page and stops the reader. From
            // setup, it returns to the generic page, but _gameID is kept, so the next Next skips
            // the picker.
            if(_step == InstructionStep.ConnectionTest)
            {
                _step = InstructionStep.ConnectionSetup;
                UpdateWebView(_gameID);

                layoutHelp.IsVisible = true;
                layoutTest.IsVisible = false;

                btnBack.IsVisible = true;
                btnClose.IsVisible = false;
                btnNext.IsVisible = true;

                StopInterface();
            }
            else
            {
                _step = InstructionStep.RestartForza;
                UpdateWebView();
                btnBack.IsVisible = false;
            }           
        }

        void Close_Clicked(object sender, EventArgs e)
        {
            // Closing replaces the application's root page instead of popping a navigation stack.
            Application.Current.MainPage = new MainPage();
        }
    }
}
