using TelemetryEngine.Tuning;
using TuneItYourself.Models;
using TuningEngine.Enums;
using Xunit;

namespace TuneItYourself.Tests
{
    public class NewTuneAndGearingTests
    {
        // A metric six-gear car as the initial run stores it: 1400 kg, 300 kW @ 6500, 500 Nm @ 4500, redline 7200
        static CurrentTune GearingTune()
        {
            var tune = new CurrentTune { TuningMode = TuningModes.Gears, TuningStep_Gearing = TuningSteps_Gearing.Step1_GearRatios };
            var p = tune.UserParams;
            p.Units = Units.Metric; p.Weight = 1400; p.Power = 300; p.PowerRPM = 6500; p.Torque = 500; p.TorqueRPM = 4500;
            p.MaxRPM = 7200; p.TyreCircumferenceM = 2.0M; p.NumGears = p.TargetNumGears = FM7_Gears.Six;
            return tune;
        }

        static TuningResults TopSpeedRun(decimal kph, int rpm, int msOnLimiterInSixth)
        {
            var results = new TuningResults { TopSpeedKPH = kph, TopSpeedRPM = rpm, PeakRPM = 7200, NumGears = 6 };
            results.OnLimiterInGearMS[6] = msOnLimiterInSixth;
            return results;
        }

        [Fact]
        public void TopSpeedRun_SetsTargetsAndRatios_ThenARunOnTargetCompletesTheGearing()
        {
            CurrentTune tune = GearingTune();

            // First run, 800 ms on the limiter in top gear: aim 5% higher at 7% below the redline
            tune.UpdateGearingCalculator(TopSpeedRun(250M, 7150, 800));
            Assert.Equal(TuningSteps_Gearing.Step1_GearRatios, tune.TuningStep_Gearing);
            Assert.Equal(1, tune.UserParams.GearTuningRunCount);
            Assert.Equal(262, tune.UserParams.TargetTopSpeed);
            Assert.Equal(6696, tune.UserParams.TargetTopSpeedRPM);
            Assert.True(tune.GearCalculator.Valid);
            Assert.Equal(262M, tune.GearCalculator.TargetTopSpeed);
            Assert.True(tune.GearCalculator.Ratio_1st > tune.GearCalculator.Ratio_6th && tune.GearCalculator.Ratio_6th > 0);
            Assert.Equal(0M, tune.GearCalculator.Ratio_7th);
            Assert.Equal(250M, tune.UserParams.ActualTopSpeed);

            // Second run reaches the target off the limiter: the gearing is complete
            tune.UpdateGearingCalculator(TopSpeedRun(260M, 6650, 0));
            Assert.Equal(TuningSteps_Gearing.TuneComplete, tune.TuningStep_Gearing);
            Assert.Equal(1, tune.UserParams.GearTuningRunCount);
        }
    }
}
