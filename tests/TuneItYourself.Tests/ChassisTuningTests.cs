using System.Collections.Generic;
using System.IO;
using System.Linq;
using Android.StandIn;
using Game;
using TelemetryEngine.Telemetry;
using TelemetryInterfaces.FM7.Packets;
using TuneItYourself.Models;
using TuneItYourself.Services;
using TuneItYourself.Views;
using TuningEngine;
using TuningEngine.Enums;
using Xamarin.Forms;
using Xunit;

namespace TuneItYourself.Tests
{
    /// <summary>
    /// xUnit runs test classes that share a named collection one at a time, never in parallel.
    /// </summary>
    [Collection("Device")]
    public class ChassisTuningTests
    {
        /// <summary>
        /// xUnit makes a new instance for each test, so the device is started again before every
        /// test.
        /// </summary>
        public ChassisTuningTests() { TestDevice.Start(); }

        // The stand-in game's laps, read the way the FM7 reader reads each datagram
        static Telemetry Laps(int laps)
        {
            var race = new Race("FM7", Race.DemoCar("FM7"), 60);
            var packet = new FM7_Packet_Telemetry();
            var telemetry = new Telemetry();
            // Each pass turns exactly one datagram into one telemetry update, so the number of
            // passes depends on how many datagrams the race needs to finish the requested laps.
            while (race.Laps < laps)
            {
                // The same packet object is refilled from every datagram; it is not created anew
                // each time.
                packet.Populate(new BinaryReader(new MemoryStream(race.Next())));
                packet.Update(telemetry);
                // This runs after the packet has written the datagram into telemetry, so the
                // tuning results always accumulate from the latest sample.
                telemetry.TuningResults.Update(telemetry);
            }
            return telemetry;
        }

        // A metric RWD class A FM7 car whose initial run and car values are in
        static CurrentTune Tune(TuningSteps_Chassis step)
        {
            var tune = new CurrentTune { TuningMode = TuningModes.Chassis, TuningStep_Chassis = step };
            var p = tune.UserParams;
            p.GameID = GameIDs.FM7; p.Units = Units.Metric; p.CarClass = FM7_CarClasses.A; p.DriveType = DriveTypes.RWD;
            p.CarID = "1247"; p.Weight = 1300; p.PercentFront = 52; p.Power = 300; p.PowerRPM = 7000; p.TorqueRPM = 5000; p.TyreCircumferenceM = 2M;
            p.MinFrontAero = 20; p.MaxFrontAero = 130; p.MinRearAero = 40; p.MaxRearAero = 180;
            p.MinRideHeightFront = 10; p.MaxRideHeightFront = 20; p.MinRideHeightRear = 10; p.MaxRideHeightRear = 20;
            return tune;
        }

        /// <summary>
        /// Walks the logical tree depth first, yielding each element before its children; for
        /// example a page yields itself, then its content, then that content's children.
        /// </summary>
        static IEnumerable<Element> Tree(Element e) => new[] { e }.Concat(((IElementController)e).LogicalChildren.SelectMany(Tree));

        // the label texts the results template shows (a hidden element hides what it holds)
        static List<string> Shown(Page page)
        {
            List<string> texts = null;
            // Pending main-loop work is let through first, so the labels already carry their
            // latest texts.
            Looper.Main.WaitQuiet();
            // ContentView is itself a TemplatedView, so it is excluded to single out the results
            // template. The Aggregate walks up to 20 parents from each element. It keeps the
            // element if it reaches the template, and drops it if it meets a hidden VisualElement
            // or runs out of parents. An element nested more than 20 levels below the template is
            // still kept.
            Looper.Main.Run(() => texts = Tree(Tree(page).OfType<TemplatedView>().Single(t => !(t is ContentView)))
                .Where(e => Enumerable.Range(0, 20).Aggregate((Element)e, (x, _) => x is TemplatedView || x == null ? x : x is VisualElement v && !v.IsVisible ? null : x.Parent) != null)
                .OfType<Label>().Select(l => l.Text).ToList());
            return texts;
        }

        [Fact]
        public void ResultsTemplate_ShowsTheTunesValuesInItsUnits_InTheSectionsSwitchedOn()
        {
            CurrentTune tune = Tune(TuningSteps_Chassis.TrackAnalysis);
            TuneResultsForm page = null;
            Looper.Main.Run(() => page = new TuneResultsForm(tune, TuneResultsForm.TuneState.BaseTune));
            List<string> texts = Shown(page);

            Assert.Contains("Springs (kgf/mm)", texts);
            // The label must show the value exactly as decimal ToString formats it.
            Assert.Contains(tune.Tune.Springs.FrontKG_MM.ToString(), texts);
            Assert.Contains("Ride Height (cm)", texts);
            Assert.Contains(tune.Tune.Tyres.Pressure_RearBAR.ToString(), texts);
            Assert.Contains("Downforce (kg)", texts);
            // Assert.Single with a value demands exactly one visible label with that text.
            Assert.Single(texts, "Acceleration (%)"); // RWD: the rear differential only
            Assert.DoesNotContain("Roll Center (cm)", texts); // FM8 only

            // a balance change recalculates the tune the template shows
            decimal springs = tune.Tune.Springs.Front;
            // Springs is read again after the slider moves, so the assertions check both the
            // recalculation and the label that now shows the new value.
            Looper.Main.Run(() => page.FindByName<Slider>("sliderBalance").Value = 5);
            Assert.True(tune.Tune.Springs.Front > springs);
            Assert.Contains(tune.Tune.Springs.Front.ToString(), Shown(page));
        }

        [Fact]
        public async System.Threading.Tasks.Task TuneMenu_TuneChassis_GoesOnAtTheSavedSuspensionStep()
        {
            NewTuneAndGearingTests.StartDevice();
            CurrentTune tune = Tune(TuningSteps_Chassis.Suspension);
            tune.UserParams.TuneName = "Under way";
            await tune.Save();
            TuneMenuPage menu = null;
            Looper.Main.Run(() => Application.Current.MainPage = menu = new TuneMenuPage(tune));
            // The chassis button is found by its image file, because the lookup does not use a
            // name for it.
            Looper.Main.Run(() => Tree(menu).OfType<ImageButton>().Single(b => ((FileImageSource)b.Source).File == "tune_chassis.png").SendClicked());
            // Navigation is waited for until the main page has switched to the results form.
            TestDevice.Until(() => Application.Current.MainPage is TuneResultsForm);
            var page = TestDevice.Ui(() => (TuneResultsForm)Application.Current.MainPage);
            Looper.Main.WaitQuiet();
            Assert.Equal("(In Progress) Tune Summary", TestDevice.Ui(() => page.PageTitle));
            Assert.Equal("Start Suspension Analysis", TestDevice.Ui(() => page.FindByName<Button>("btnVehicleAnalysis").Text));
            Assert.True(TestDevice.Ui(() => page.FindByName<Button>("btnSaveTune").IsVisible));
        }

        [Fact]
        public void SuspensionPage_BuiltWithoutATune_AsXamlAndNavigationDo()
        {
            RecommendationsForm_Suspension page = null;
            Looper.Main.Run(() => page = new RecommendationsForm_Suspension());
            Assert.NotNull(TestDevice.Ui(() => page.FindByName<Button>("btnStartAssessment")));
        }

        [Fact]
        public async System.Threading.Tasks.Task BrakingStep_ShowsWhatChanged_SkipUndoesItAndCompletesTheSavedTune()
        {
            CurrentTune tune = Tune(TuningSteps_Chassis.Brakes);
            await tune.Save(); // as the steps before leave it
            // Only Pressure is compared against this value later.
            var before = tune.Tune.Brakes;

            // what GatherTelemetryForm does with the collected laps: the game's driver locks the fronts
            Recommendations recommendations = tune.ChassisCalculator.CalculateRecommendations(tune.TuningStep_Chassis, Laps(2).TuningResults, true);
            tune.ChassisCalculator.ApplyRecommendations(recommendations);
            Assert.True(recommendations.BrakingPressure_Adjustment < 0 && !recommendations.Braking_IsOptimised);
            RecommendationsForm_Braking page = null;
            Looper.Main.Run(() => page = new RecommendationsForm_Braking(tune, false));
            List<string> texts = Shown(page);
            // Only the brake section's labels are visible, and they appear in this exact order.
            Assert.Equal(new[] { "Brakes", "Balance (% front)", tune.Tune.Brakes.Balance.ToString(), "Pressure (%)", tune.Tune.Brakes.Pressure.ToString() }, texts);
            Assert.True(tune.Tune.Brakes.Pressure < before.Pressure);

            Looper.Main.Run(() => page.FindByName<Button>("btnNextStep").SendClicked());
            Looper.Main.WaitQuiet();
            // Moving to the next step restores the pressure that was there before the
            // recommendation.
            Assert.Equal(before.Pressure, tune.Tune.Brakes.Pressure);
            Assert.IsType<TuneResultsForm>(Application.Current.MainPage);
            using (var storage = new TuneStorageService())
                Assert.Equal(TuningSteps_Chassis.TuneComplete, (await storage.LoadTune(tune.TuneID)).TuningStep_Chassis);
        }
    }
}
