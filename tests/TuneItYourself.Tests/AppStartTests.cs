using Xunit;

namespace TuneItYourself.Tests
{
    // The app listens on the telemetry port, so these runs take turns with the reader tests
    [Collection("Telemetry port")]
    public class AppStartTests
    {
        [Fact]
        public void NewDevice_PlaysTheIntro_ThenOffersTryOrBuy()
        {
            using (var device = new DeviceRun())
            {
                Assert.True(device.WaitFor("== SplashScreenPage"), device.Screen);
                // Unlicensed: the intro's 30 s end on TryItOrBuyItPage
                Assert.True(device.WaitFor("== TryItOrBuyItPage", 45), device.Screen);
                Assert.DoesNotContain("== MainPage", device.Finish());
            }
        }

        [Fact]
        public void SkipIntro_GoesStraightToTryOrBuy()
        {
            using (var device = new DeviceRun("{\"SkipIntroVideo\":true}"))
            {
                Assert.True(device.WaitFor("== TryItOrBuyItPage"), device.Screen);
                Assert.DoesNotContain("SplashScreenPage", device.Finish());
            }
        }

        [Fact]
        public void ConnectionTest_ShowsSuccessOnTheFirstDatagram()
        {
            using (var device = new DeviceRun("{\"SkipIntroVideo\":true,\"LastGameInterface\":3}"))
            {
                Assert.True(device.WaitFor("btnTryIt"), device.Screen);
                device.Type("tap btnTryIt", "tap btnCancel", "tap btnNext", "tap btnNext");
                Assert.True(device.WaitFor("Setup instructions for FM8"), device.Screen);
                Assert.True(device.WaitFor("lblProcessing: \"Waiting for telemetry..\""), device.Screen);
                // A datagram of another game's size is no success
                DeviceRun.Drive("FM7", 0.5);
                device.Type("wait 1");
                Assert.DoesNotContain("Connection Successful!", device.Screen);
                DeviceRun.Drive("FM8", 0.5);
                Assert.True(device.WaitFor("Connection Successful!"), device.Screen);
                Assert.Contains("[audio] played", device.Finish());
            }
        }
    }
}
