/*
 * Starts the built app as a fresh DeviceRun process and checks its text screen as commands are
 * typed. The tests cover the intro and try-or-buy start, the try-it popups leading to the
 * connection test, the co-driver in demo and licensed states, and the connection test's reaction
 * to telemetry. A later run sees what an earlier one stored because it is given the earlier run's
 * Folder, as a phone keeps its storage. Every assertion passes the current screen as its message,
 * so a failed wait shows everything the app printed so far.
 */
using Xunit;

namespace TuneItYourself.Tests
{
    // The app listens on the telemetry port, so these runs take turns with the reader tests
    [Collection("Device")]
    public class AppStartTests
    {
        [Fact]
        public void NewDevice_PlaysTheIntro_ThenOffersTryOrBuy()
        {
            using (var device = new DeviceRun())
            {
                // WaitFor polls the captured output every 100 ms for up to 30 seconds by default,
                // so a page that never appears fails the test instead of hanging it.
                Assert.True(device.WaitFor("== SplashScreenPage"), device.Screen);
                // Unlicensed: the intro's 30 s end on TryItOrBuyItPage
                Assert.True(device.WaitFor("== TryItOrBuyItPage", 45), device.Screen);
                // Finish closes standard input so the app exits, then returns all output from the
                // whole run; without a licence, MainPage must never have been shown at any point.
                Assert.DoesNotContain("== MainPage", device.Finish());
            }
        }

        [Fact]
        public void SkipIntro_GoesStraightToTryOrBuy()
        {
            // The settings JSON is written to Documents/app.settings before the process starts, so
            // the app reads SkipIntroVideo on its very first start.
            using (var device = new DeviceRun("{\"SkipIntroVideo\":true}"))
            {
                Assert.True(device.WaitFor("== TryItOrBuyItPage"), device.Screen);
                // The whole run's output is searched, so this proves the splash page was never
                // shown, not merely that it is gone by the end.
                Assert.DoesNotContain("SplashScreenPage", device.Finish());
            }
        }

        [Fact]
        public void TryIt_PopupLeadsToConnectionTest_GameSwitch_HelpOnceOnly()
        {
            using (var device = new DeviceRun("{\"SkipIntroVideo\":true}"))
            {
                Assert.True(device.WaitFor("btnTryIt"), device.Screen);
                device.Type("tap btnTryIt");
                Assert.True(device.WaitFor("About Tune It Yourself"), device.Screen);
                device.Type("tap btnCancel");
                Assert.True(device.WaitFor("== ConnectionTestForm"), device.Screen);
                device.Type("back");
                Assert.True(device.WaitFor("lblDemoMode: \"DEMO VERSION\""), device.Screen);
                // Type writes each command as its own line, in order, and flushes once after the
                // last one.
                device.Type("tap btnCancel", "tap btnInterfaceNext");
                Assert.True(device.WaitFor("btnInterface \"Forza Motorsport 2023\""), device.Screen);
                device.Type("tap btnInterface", "tap \"Forza Horizon 5\"");
                Assert.True(device.WaitFor("btnInterface \"Forza Horizon 5\""), device.Screen);
                // This first process must end before the second one opens the same folder; the
                // folder is deleted only when the outer using block disposes this run, because it
                // created the folder.
                device.Finish();

                // The next start keeps the settings: the main page's once-only help stays away
                using (var again = new DeviceRun(folder: device.Folder))
                {
                    // This run reuses the first run's folder, settings file and database included,
                    // and its Dispose leaves the folder in place because it does not own it.
                    Assert.True(again.WaitFor("== TryItOrBuyItPage"), again.Screen);
                    again.Type("tap btnTryIt");
                    Assert.True(again.WaitFor("== MainPage"), again.Screen);
                    again.Type("wait 1");
                    // The wait keeps MainPage on screen for a second before Finish, long enough
                    // for any help titled Main Menu to be printed.
                    Assert.DoesNotContain("Main Menu", again.Finish());
                }
            }
        }

        [Fact]
        public void CoDriver_FollowsTheGame_DemoShowsItsAlert()
        {
            using (var device = new DeviceRun("{\"SkipIntroVideo\":true}"))
            {
                Assert.True(device.WaitFor("btnTryIt"), device.Screen);
                device.Type("tap btnTryIt", "back", "back", "tap btnCancel", "tap \"menu_codriver.png\"");
                Assert.True(device.WaitFor("Demo Mode"), device.Screen);
                device.Finish();

                // The row goes into the database that the first run created, so the next start on
                // the same folder counts as licensed and lands on MainPage instead of
                // TryItOrBuyItPage.
                DeviceRun.RecordBetaTestersReward(device.Folder);
                using (var licensed = new DeviceRun(folder: device.Folder))
                {
                    Assert.True(licensed.WaitFor("== MainPage"), licensed.Screen);
                    licensed.Type("tap \"menu_codriver.png\"", "tap btnCancel");
                    Assert.True(licensed.WaitFor("== CoDriverForm"), licensed.Screen);
                    // Drive sends FM7 telemetry to the app's port on a worker thread, 60 datagrams
                    // for each of 45 seconds. Meanwhile this thread types "show" once a second, so
                    // the screen text holds the labels as they change.
                    var drive = System.Threading.Tasks.Task.Run(() => DeviceRun.Drive("FM7", 45));
                    while (!drive.IsCompleted)
                    {
                        licensed.Type("show");
                        System.Threading.Thread.Sleep(1000);
                    }
                    var screen = licensed.Finish();
                    // The patterns require a gear from 1 to 6, a speed of at least 1 mph with no
                    // leading zero, and a lap time with three decimals, such as "1:23.456".
                    Assert.True(System.Text.RegularExpressions.Regex.IsMatch(screen, "lblGear: \"[1-6]\""), screen);
                    Assert.Matches("lblSpeed: \"[1-9][0-9]* mph\"", screen);
                    Assert.True(System.Text.RegularExpressions.Regex.IsMatch(screen, "lblCurrentLap: \"[0-9:]*[0-9]\\.[0-9]{3}\""), screen);
                    // Slip turns the page red
                    Assert.Contains("layoutPage: background #FFFF0000", screen);
                }
            }
        }

        [Fact]
        public void ConnectionTest_ShowsSuccessOnTheFirstDatagram()
        {
            using (var device = new DeviceRun("{\"SkipIntroVideo\":true}"))
            {
                Assert.True(device.WaitFor("btnTryIt"), device.Screen);
                device.Type("tap btnTryIt", "tap btnCancel", "tap btnNext", "tap \"Forza Motorsport 2023\"", "tap btnNext");
                Assert.True(device.WaitFor("Setup instructions for FM8"), device.Screen);
                // A device with no network connection is told so first
                if (device.WaitFor("Network Error", 2))
                    device.Type("tap btnCancel");
                // The Network Error check waits only 2 seconds and is optional, so the test passes
                // whether or not the machine has a network connection.
                Assert.True(device.WaitFor("Waiting to receive telemetry"), device.Screen);
                // A datagram of another game's size is no success
                DeviceRun.Drive("FM7", 0.5);
                // Half a second of FM7 at 60 per second is 30 datagrams; the typed wait gives the
                // app a second to handle them before the screen is checked.
                device.Type("wait 1");
                Assert.DoesNotContain("Connection Successful!", device.Screen);
                DeviceRun.Drive("FM8", 0.5);
                Assert.True(device.WaitFor("Connection Successful!"), device.Screen);
                // The success is also reported by a sound, which the device prints as an audio
                // line.
                Assert.Contains("[audio] played", device.Finish());
            }
        }
    }
}
