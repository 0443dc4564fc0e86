using TelemetryEngine.Extensions;
using Xunit;

namespace TuneItYourself.Tests
{
    public class TelemetryEngineTests
    {
        [Fact]
        public void MathExtensions_AreCalledAsExtensions()
        {
            // float PI is not exact, so it is compared to 3 decimal places.
            Assert.Equal(180f, ((float)System.Math.PI).RadiansToDegrees(), 3);
            Assert.Equal(26.85m, 300m.KelvinToC());
        }
    }
}
