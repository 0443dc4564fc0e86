using TelemetryEngine.Extensions;
using TelemetryEngine.Telemetry;
using Xunit;

namespace TuneItYourself.Tests
{
    public class TelemetryEngineTests
    {
        [Fact]
        public void MathExtensions_AreCalledAsExtensions()
        {
            // Float π converted to degrees is checked only to three decimal places, so float
            // rounding near 180 still passes.
            Assert.Equal(180f, ((float)System.Math.PI).RadiansToDegrees(), 3);
            // 300 K minus 273.15 gives exactly 26.85 in decimal arithmetic.
            Assert.Equal(26.85m, 300m.KelvinToC());
        }

        [Fact]
        public void DriverClone_KeepsTheLapTimesItWasTakenWith()
        {
            var driver = new Driver("1", "Player", true) { CurrentLapNum = 1 };
            driver.UpdateCurrentLap(1, 1, 1, 20m, 0, 0, 0, false, false, "", "", TyreSymbolColors.White);
            // The snapshot is taken while the lap time is 20.
            var snapshot = (Driver)driver.Clone();
            driver.UpdateCurrentLap(1, 2, 1, 45m, 20m, 0, 0, false, false, "", "", TyreSymbolColors.White);
            // The test expects the later update to 45 to leave the snapshot's lap time unchanged.
            Assert.Equal(20m, snapshot.CurrentLap.LapTime);
            Assert.Equal(45m, driver.CurrentLap.LapTime);
        }
    }
}
