using System;
using System.IO;
using System.Linq;
using System.Threading;
using Android.StandIn;
using Rg.Plugins.Popup.Services;
using TelemetryEngine.Tuning;
using TuneItYourself.Models;
using TuneItYourself.Services;
using TuneItYourself.Views;
using TuningEngine.Enums;
using TuningEngine.Tune.Gearing;
using Xamarin.Forms;
using Xunit;

namespace TuneItYourself.Tests
{
    /// <summary>
    /// The new tune's pages and the gearing, in this process with Xamarin.Forms on the Android stand-in.
    /// </summary>
    [Collection("Device")]
    public class NewTuneAndGearingTests
    {
        /// <summary>
        /// xUnit builds a new instance for each test, so every test starts the device and dismisses
        /// the help popups again.
        /// </summary>
        public NewTuneAndGearingTests() => StartDevice();

        /// <summary>
        /// Shared with InitialRunTests, which has no constructor of its own and calls this first.
        /// </summary>
        internal static void StartDevice()
        {
            TestDevice.Start();
            // The pages' help popups, seen once
            foreach (var popup in new[] { PopupManager.CustomPopup.TuneMenuInfo, PopupManager.CustomPopup.GearTuningOptimisedInfo })
                App.SettingsSvc.DontShowPopupAgain((int)popup);
        }

        internal static T Ui<T>(Func<T> read) => TestDevice.Ui(read);

        internal static void Until(Func<bool> done) => TestDevice.Until(done);

        /// <summary>
        /// The click is raised on the main looper, the same way the field edits in the tests are
        /// made.
        /// </summary>
        internal static void Tap(Page page, string button) => Looper.Main.Run(() => page.FindByName<Button>(button).SendClicked());

        /// <summary>Answers the open popup with its button and gives back its message.</summary>
        static string Answer(string button)
        {
            // Waiting for the popup to open before reading it keeps the test from reading the
            // stack too early.
            Until(() => PopupNavigation.Instance.PopupStack.Count > 0);
            var popup = Ui(() => PopupNavigation.Instance.PopupStack.Last());
            string message = Ui(() => popup.FindByName<Label>("lblBody").Text);
            Tap(popup, button);
            // Returning only once the stack is empty makes sure the popup's handler has finished
            // before the caller asserts on its effects.
            Until(() => PopupNavigation.Instance.PopupStack.Count == 0);
            return message;
        }

        // A metric six-gear car as the initial run stores it: 1400 kg, 300 kW @ 6500, 500 Nm @ 4500, redline 7200
        static CurrentTune GearingTune()
        {
            var tune = new CurrentTune { TuningMode = TuningModes.Gears, TuningStep_Gearing = TuningSteps_Gearing.Step1_GearRatios };
            var p = tune.UserParams;
            p.TuneName = "Gearing"; p.Units = Units.Metric; p.Weight = 1400; p.Power = 300; p.PowerRPM = 6500; p.Torque = 500; p.TorqueRPM = 4500;
            p.MaxRPM = 7200; p.TyreCircumferenceM = 2.0M; p.NumGears = p.TargetNumGears = FM7_Gears.Six;
            return tune;
        }

        /// <summary>
        /// PeakRPM matches the tune's 7200 redline, and OnLimiterInGearMS is indexed by gear
        /// number, so index 6 is top gear.
        /// </summary>
        static TuningResults TopSpeedRun(decimal kph, int rpm, int msOnLimiterInSixth)
        {
            var results = new TuningResults { TopSpeedKPH = kph, TopSpeedRPM = rpm, PeakRPM = 7200, NumGears = 6 };
            results.OnLimiterInGearMS[6] = msOnLimiterInSixth;
            return results;
        }

        [Fact]
        public void UserValuesForm_RefusesAnOutOfRangeWeight_ConvertsOnAUnitSwitch_BackSavesNothing()
        {
            // A new tune starts in imperial units, which is why the unit switch below converts the
            // entered values.
            var tune = new CurrentTune();
            var page = Ui(() => new UserValuesForm(tune));
            Looper.Main.Run(() =>
            {
                Application.Current.MainPage = page;
                page.FindByName<Entry>("valueName").Text = "New";
                page.FindByName<Entry>("valueWeight").Text = "5";
            });
            Tap(page, "btnContinue");
            // The form rejects a weight of 5 and reports it in a popup; Cancel closes that popup
            // and leaves the page open.
            Assert.Equal("You must enter a valid vehicle weight!", Answer("btnCancel"));

            Looper.Main.Run(() =>
            {
                page.FindByName<Entry>("valueWeight").Text = "3000";
                page.FindByName<Entry>("valueRideHeightFrontMin").Text = "10";
                page.FindByName<Picker>("valueUOM").SelectedItem = Units.Metric;
            });
            // Switching to metric converts 3000 lb at about 0.4536 kg per lb to 1360.8, which the
            // field shows as "1360". The 10 in ride height becomes 25.4 cm.
            Assert.Equal("1360", Ui(() => page.FindByName<Entry>("valueWeight").Text));
            Assert.Equal("25.4", Ui(() => page.FindByName<Entry>("valueRideHeightFrontMin").Text));
            Assert.Equal("Weight (kg)", Ui(() => page.FindByName<Label>("labelWeight").Text));

            Tap(page, "btnBack");
            Until(() => Application.Current.MainPage != page);
            // Back leaves without storing anything: the weight stays 0 and the units stay
            // imperial, even though the form showed metric.
            Assert.Equal(0, tune.UserParams.Weight);
            Assert.Equal(Units.Imperial, tune.UserParams.Units);
        }

        [Fact]
        public void TopSpeedRun_SetsTargetsAndRatios_ThenARunOnTargetCompletesTheGearing()
        {
            CurrentTune tune = GearingTune();

            // First run, 800 ms on the limiter in top gear: aim 5% higher at 7% below the redline
            tune.UpdateGearingCalculator(TopSpeedRun(250M, 7150, 800));
            Assert.Equal(TuningSteps_Gearing.Step1_GearRatios, tune.TuningStep_Gearing);
            Assert.Equal(1, tune.UserParams.GearTuningRunCount);
            // The target speed is 250 × 1.05 = 262.5, which is stored as 262.
            Assert.Equal(262, tune.UserParams.TargetTopSpeed);
            // The target RPM is 7200 × 0.93 = 6696.
            Assert.Equal(6696, tune.UserParams.TargetTopSpeedRPM);
            Assert.True(tune.GearCalculator.Valid);
            Assert.Equal(262M, tune.GearCalculator.TargetTopSpeed);
            Assert.True(tune.GearCalculator.Ratio_1st > tune.GearCalculator.Ratio_6th && tune.GearCalculator.Ratio_6th > 0);
            // A six-gear tune gets no 7th ratio.
            Assert.Equal(0M, tune.GearCalculator.Ratio_7th);
            Assert.Equal(250M, tune.UserParams.ActualTopSpeed);

            // Second run reaches the target off the limiter: the gearing is complete
            tune.UpdateGearingCalculator(TopSpeedRun(260M, 6650, 0));
            Assert.Equal(TuningSteps_Gearing.TuneComplete, tune.TuningStep_Gearing);
            // The run count stays at 1 because the run that completes the gearing is not counted.
            Assert.Equal(1, tune.UserParams.GearTuningRunCount);
        }

        [Fact]
        public void SlowerRunAfterThreeRuns_FinalisesTheGearingWithTheBestRunsActuals()
        {
            CurrentTune tune = GearingTune();
            // Three runs that each improve on the last and each end on the limiter, so the gearing
            // keeps going.
            foreach (decimal kph in new[] { 250M, 255M, 260M })
                tune.UpdateGearingCalculator(TopSpeedRun(kph, 7150, 800));

            // The fourth run is slower than the best one, so the tune finishes with the best run's
            // 260 km/h instead of the latest run's figures.
            tune.UpdateGearingCalculator(TopSpeedRun(240M, 7150, 800));
            Assert.Equal(TuningSteps_Gearing.TuneComplete, tune.TuningStep_Gearing);
            Assert.Equal(260M, tune.UserParams.ActualTopSpeed);
            // The finished tune records no limiter time in the target gear, even though every run
            // spent 800 ms there.
            Assert.Equal(0, tune.UserParams.ActualTargetGearOnLimiterMS);
        }

        [Fact]
        public void GearsPage_OffersTheCarsGearCounts_RecomputesTheRatiosForTheTargetChosen()
        {
            CurrentTune tune = GearingTune();
            tune.UpdateGearingCalculator(TopSpeedRun(250M, 7150, 800));
            // The page is built with the targets from the first run, 262 km/h at 6696 rpm.
            var page = Ui(() => new TuneResultsForm_Gears(tune, TuneResultsForm_Gears.TuneState.PartialTune));
            var picker = page.FindByName<Picker>("valueTargetNumGears");
            // The picker lists gear counts only up to the car's six.
            Assert.Equal(new[] { "Two", "Three", "Four", "Five", "Six" }, Ui(() => picker.Items.ToArray()));
            Assert.Equal(tune.GearCalculator.Ratio_6th, page.Ratio_6th);

            Looper.Main.Run(() => picker.SelectedItem = FM7_Gears.Five);
            // Reference ratios for five gears, built from the same car data and first-run targets.
            // Selecting Five on the page must give these same ratios.
            var five = new GearCalculator(Units.Metric, 1400, 300, 6500, 500, 4500, 2.0M, 5, 262, 6696);
            Assert.Equal(FM7_Gears.Five, tune.UserParams.TargetNumGears);
            Assert.Equal(five.Ratio_FinalDrive, page.Ratio_FinalDrive);
            Assert.Equal(five.Ratio_1st, page.Ratio_1st);
            Assert.Equal(five.Ratio_5th, page.Ratio_5th);
            // With five gears selected the page clears the 6th ratio to zero.
            Assert.Equal(0M, page.Ratio_6th);
        }

        [Fact]
        public void TuneMenu_ShowsTheGearingStatus_RestartGearsStartsItAgain()
        {
            CurrentTune tune = GearingTune();
            tune.TuningStep_Gearing = TuningSteps_Gearing.TuneComplete;
            var menu = Ui(() => new TuneMenuPage(tune));
            Looper.Main.Run(() => Application.Current.MainPage = menu);
            Assert.Equal("Optimised", menu.Gearing_AssessmentString);
            Assert.Equal("Not Started", menu.Chassis_AssessmentString);
            // Chassis tuning has not started, so there is nothing to reset and its reset button is
            // hidden.
            Assert.False(Ui(() => menu.FindByName<Button>("btnResetChassis").IsVisible));

            Tap(menu, "btnResetGears");
            Assert.Equal("Are you sure you want to restart your current gear tune?", Answer("btnOk"));
            // The reset happens after the confirmation is answered, so the test polls for it
            // instead of asserting right away.
            Until(() => tune.TuningStep_Gearing == TuningSteps_Gearing.Step0_DataEntry);
            var restarted = Ui(() => new TuneMenuPage(tune));
            Assert.Equal("Not Started", restarted.Gearing_AssessmentString);
            Assert.Equal(TuningSteps_Gearing.Step0_DataEntry, tune.TuningStep_Gearing);
            // A freshly built menu hides the gear reset button, since the gear tune is back at
            // data entry.
            Assert.False(Ui(() => restarted.FindByName<Button>("btnResetGears").IsVisible));
        }
    }
}

namespace TuneItYourself.Tests
{
    // The page listens on the telemetry port, so this run takes turns with the reader tests
    [Collection("Device")]
    public class InitialRunTests
    {
        /// <summary>
        /// These tests share the "Device" collection, so xUnit runs them one after another and
        /// never alongside the device tests.
        /// </summary>
        [Fact]
        public void InitialRun_StoresTheCarsDataFromTheGameInTheTune()
        {
            NewTuneAndGearingTests.StartDevice();
            App.GameInterface = GameIDs.FM7;
            var tune = new CurrentTune { TuningMode = TuningModes.Initial };
            tune.UserParams.TuneName = "SR8";
            var page = NewTuneAndGearingTests.Ui(() => new GatherTelemetryForm(tune));
            // Sending Appearing starts the page's telemetry listening, which is what receives the
            // datagrams sent below.
            Looper.Main.Run(() => page.SendAppearing());
            var done = page.FindByName<Button>("btnProcess");
            try
            {
                // 40 s of the game at four times its speed: through the gears to the limiter, then the coast
                var race = new Game.Race("FM7", 1247, 60);
                // 40 × 60 = 2400 datagrams go to the reader's port on loopback. Sleeping 4 ms on
                // every second datagram spaces them out.
                using (var udp = new System.Net.Sockets.UdpClient())
                    for (int i = 0; i < 40 * 60; i++)
                    {
                        var datagram = race.Next();
                        udp.Send(datagram, datagram.Length, new System.Net.IPEndPoint(System.Net.IPAddress.Loopback, TelemetryInterfaces.TelemetryReader.Port));
                        Thread.Sleep(i % 2 == 0 ? 4 : 0);
                    }
                // The wait for the process button to turn on gives up after 200 polls 25 ms apart,
                // about 5 s.
                for (int i = 0; i < 200 && !NewTuneAndGearingTests.Ui(() => done.IsEnabled); i++)
                    Thread.Sleep(25);
                // If the button is still off, the failure message shows the processing label, the
                // gear count and whether the coast marker is visible.
                Assert.True(NewTuneAndGearingTests.Ui(() => done.IsEnabled), NewTuneAndGearingTests.Ui(() => page.FindByName<Label>("lblProcessing").Text
                    + " gears " + page.FindByName<Label>("lblTestGears").Text + " coast " + page.FindByName<Label>("lblTestCoastX").IsVisible));
                Assert.Equal("6", NewTuneAndGearingTests.Ui(() => page.FindByName<Label>("lblTestGears").Text));
                NewTuneAndGearingTests.Tap(page, "btnProcess");
                // Processing stores the car data on its own schedule, so the test waits for the
                // six-gear count to appear.
                NewTuneAndGearingTests.Until(() => tune.UserParams.NumGears == FM7_Gears.Six);
            }
            finally
            {
                // Sending Disappearing stops the page's listening even when an assert fails, so
                // the port is free for the next test.
                Looper.Main.Run(() => page.SendDisappearing());
            }

            var p = tune.UserParams;
            Assert.Equal("1247", p.CarID);
            Assert.Equal(DriveTypes.RWD, p.DriveType);
            Assert.Equal(FM7_CarClasses.A, p.CarClass); // the game's class 3
            Assert.InRange(p.TyreCircumferenceM, 2.0M, 2.15M);
            // The expected order is redline, then power peak, then torque peak, then zero. The
            // parameters' text is printed on failure.
            Assert.True(p.MaxRPM > p.PowerRPM && p.PowerRPM > p.TorqueRPM && p.TorqueRPM > 0, p.ToString());
            Assert.True(p.Power > 0 && p.Torque > 0);
            Assert.False(p.RequiresInitialRun);
        }
    }
}
