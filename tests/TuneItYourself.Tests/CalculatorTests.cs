/*
 * Drives the tuning Calculator directly, without a device. The tests check base tune values and
 * their units, applying and undoing a track analysis recommendation, the class shift after
 * suspension feedback, and the balance and differential changes. Calc builds the same car in
 * either unit system, so the imperial and metric tunes can be compared. Passing it a
 * TuneAdjustment lets a test watch the slider values that the calculator writes.
 */
using TelemetryEngine.Tuning;
using TuningEngine;
using TuningEngine.Enums;
using TuningEngine.FM7;
using TuningEngine.Tune;
using Xunit;

namespace TuneItYourself.Tests
{
    public class CalculatorTests
    {
        // A 3000 lb (1361 kg) RWD class A car, 52% front, as CurrentTune.CreateChassisCalculator builds it
        static Calculator Calc(Units units, TuneAdjustment sliders = null)
        {
            // Each imperial figure is paired with its metric equivalent, for example 3000 lb with
            // 1361 kg and 4 in with 10 cm, so only the units differ between the two tunes.
            bool metric = units == Units.Metric;
            return new Calculator(GameIDs.FM7, units, FM7_CarClasses.A, DriveTypes.RWD,
                metric ? 1361 : 3000, 51,
                metric ? 23 : 50, metric ? 45 : 100, metric ? 136 : 300, metric ? 181 : 400, AeroOptimisations.Grip,
                metric ? 298 : 400,
                metric ? 10M : 4M, metric ? 10M : 4M, metric ? 20M : 8M, metric ? 20M : 8M,
                0M, 0M, 0M, 0M,
                FM7_CarClasses.D, FM7_CarClasses.X,
                0, 0, 0, false, sliders ?? new TuneAdjustment());
        }

        [Fact]
        public void BaseTune_ValuesInRange_InTheTunesUnits()
        {
            Tune imperial = Calc(Units.Imperial).CurrentTune;
            Assert.InRange(imperial.Springs.Front, 150M, 600M);
            // In an imperial tune, Front is the lb/in figure; in the metric one below, it is the
            // kg/mm figure.
            Assert.Equal(imperial.Springs.FrontLB_IN, imperial.Springs.Front);
            Assert.InRange(imperial.ARB.Front, 1M, 65M);
            Assert.InRange(imperial.Damping.Bump_Rear, 1M, imperial.Damping.Rebound_Rear);
            Assert.InRange(imperial.RideHeight.Front, 4M, 8M);
            Assert.True(imperial.Alignment.Camber_Front < 0);
            Assert.Equal(300M, imperial.Aero.Front); // Grip: most downforce
            Assert.InRange(imperial.Differential.Accel_Rear, 1, 100);
            Assert.Equal(0, imperial.Differential.Accel_Front); // RWD

            Tune metric = Calc(Units.Metric).CurrentTune;
            Assert.Equal(metric.Springs.FrontKG_MM, metric.Springs.Front);
            // Precision 0 rounds both values to whole numbers, so the two unit systems need only
            // agree on whole kg/mm.
            Assert.Equal(imperial.Springs.FrontKG_MM, metric.Springs.FrontKG_MM, 0);
            Assert.InRange(metric.RideHeight.Front, 10M, 20M);
            Assert.Equal(metric.RideHeight.FrontCM, metric.RideHeight.Front);
            Assert.Equal("(bar)", metric.Tyres.UnitLabel);
        }

        [Fact]
        public void TrackAnalysis_RoughTrackSoftensClass_UndoRestoresSliders()
        {
            var sliders = new TuneAdjustment();
            var calc = Calc(Units.Imperial, sliders);
            Tune baseTune = calc.CurrentTune;
            var results = new TuningResults();
            // One track rating, 4, from a 90-second lap.
            results.TrackSmoothnessRatings.Add(1, new TuningData_TrackSmoothness { LapTime = 90M, Rating_WeightedAvg = 4M });

            Recommendations recommendations = calc.CalculateRecommendations(TuningSteps_Chassis.TrackAnalysis, results);
            Assert.Same(recommendations, calc.CurrentRecommendations);
            Assert.Same(results, calc.LastTuningResult);
            Assert.True(recommendations.TrackSmoothness);
            // A weighted rating of 4 gives a class adjustment of -2. The rating count of 1 is
            // written into the passed sliders during the calculation, before anything is applied.
            Assert.Equal(-2, recommendations.TrackSmoothness_ClassAdjustment);
            Assert.Equal(1M, sliders.TrackSmoothness.AvgRating_Count);

            calc.ApplyRecommendations(recommendations);
            calc.ApplyRecommendations(recommendations); // applied once only
            // The offset is still -2 after two applies, not -4.
            Assert.Equal(-2, sliders.TrackSmoothness.Class_Offset);
            Assert.True(calc.CurrentTune.Springs.Front < baseTune.Springs.Front);
            // Applying produces a new Tune object rather than changing baseTune, which is why
            // baseTune can still serve as the comparison.
            Assert.NotSame(baseTune, calc.CurrentTune);

            calc.UndoRecommendations(recommendations);
            Assert.Equal(0, sliders.TrackSmoothness.Class_Offset);
            // Undo restores the offset to 0 and the springs to exactly the base value, not just to
            // something close.
            Assert.Equal(baseTune.Springs.Front, calc.CurrentTune.Springs.Front);
        }

        [Fact]
        public void UnableToUse_Suspension_ChangesClassUntilTheRangeIsEmpty()
        {
            var calc = Calc(Units.Imperial);
            decimal springs = calc.CurrentTune.Springs.Front;

            var tooStiff = calc.UnableToUse_Suspension(-1);
            // A response of -1 (too stiff) gives a result ending on class B and softer springs
            // than the class A base.
            Assert.Equal((true, FM7_CarClasses.D, FM7_CarClasses.B, FM7_CarClasses.B), tooStiff);
            Assert.True(calc.CurrentTune.Springs.Front < springs);

            // too stiff at A and now too soft at B: no class left between them
            var tooSoft = calc.UnableToUse_Suspension(1);
            // Once the second response contradicts the first, the result is not flagged
            // UnableToTune and stays on class B.
            Assert.False(tooSoft.UnableToTune);
            Assert.Equal(FM7_CarClasses.B, tooSoft.AccessibleCarClass);
        }

        [Fact]
        public void BalanceAndDifferential_TowardsUndersteer()
        {
            var calc = Calc(Units.Imperial);
            Tune before = calc.CurrentTune;

            // Moving the balance by 5 stiffens the front anti-roll bar and front springs and
            // softens the rear anti-roll bar.
            calc.ApplyBalanceAdjustmentChange(5);
            Assert.True(calc.CurrentTune.ARB.Front > before.ARB.Front);
            Assert.True(calc.CurrentTune.ARB.Rear < before.ARB.Rear);
            Assert.True(calc.CurrentTune.Springs.Front > before.Springs.Front);

            calc.ApplyDifferentialAdjustmentChange(5);
            // A differential change of 5 lowers the rear acceleration value by 10 and raises the
            // rear deceleration value by 10.
            Assert.Equal(before.Differential.Accel_Rear - 10, calc.CurrentTune.Differential.Accel_Rear);
            Assert.Equal(before.Differential.Decel_Rear + 10, calc.CurrentTune.Differential.Decel_Rear);
        }
    }
}
