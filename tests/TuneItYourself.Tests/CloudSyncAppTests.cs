/*
 * Runs the app's cloud sync and login inside this test process on TestDevice. The server is an
 * RSCloud started on loopback with the single user alice:secret and is reached through
 * RSCLOUD_URL. The sync test plays a second device through SyncInterface_TIY, stores one tune
 * remotely and one locally, then polls with Until until each side holds both. It then deletes the
 * local tune and waits until the server marks it deleted and the local row is gone. The login test
 * drives LoginPage's controls on the main looper and checks both the sync flag and the stored,
 * encrypted credentials.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Android.StandIn;
using Newtonsoft.Json;
using RSCloudPublic.BindingModels;
using RSCloudPublic.Helpers;
using RSCloudPublic.Sync;
using TuneItYourself.Database.Repositories;
using TuneItYourself.Interfaces;
using TuneItYourself.Models;
using TuneItYourself.Services;
using TuneItYourself.Views;
using Xamarin.Forms;
using Xunit;

namespace TuneItYourself.Tests
{
    /// <summary>
    /// The app's cloud sync (RSCloudSyncService, LoginPage) against stubs/RSCloud on a loopback port, on the test device.
    /// </summary>
    [Collection("Device")]
    public class CloudSyncAppTests
    {
        // The head's IAppVersionAndBuild reads the Android package, which only the running device has
        class Version : IAppVersionAndBuild
        {
            public string GetAppCode() => "TIY";
            public string GetVersionNumber() => "1.0";
            public string GetBuildNumber() => "1";
            public string GetDisplayVersion() => "1.0.1";
        }

        static CloudSyncAppTests()
        {
            // A static constructor runs once, before the class is first used, so the device is
            // started and the version service registered before any test touches Xamarin.Forms.
            TestDevice.Start();
            DependencyService.Register<IAppVersionAndBuild, Version>();
        }

        static async Task Until(Func<Task<bool>> done)
        {
            // Polls up to 150 times at 200 ms, about 30 seconds, then asserts once more, so a
            // timeout fails the test instead of passing silently.
            for (int i = 0; i < 150 && !await done(); i++)
                await Task.Delay(200);
            Assert.True(await done());
        }

        static async Task<List<SelectSavedTuneModel>> Local(bool withDeleted = false)
        {
            // Each call opens and disposes its own TuneStorageService; the deletion check passes
            // true so that a row kept as deleted would still count as present.
            using (var svc = new TuneStorageService())
                return await svc.EnumerateSavedTunes(null, withDeleted);
        }

        [Fact]
        public async Task Resync_UploadsDownloadsAndDeletes()
        {
            using (var server = RSCloudServer.Start("--user", "alice:secret"))
            {
                Environment.SetEnvironmentVariable("RSCLOUD_URL", server.Url);
                // A second client for the same user, with its own device name, plays another
                // phone.
                var otherDevice = new SyncInterface_TIY(new TokenHelper("alice", "secret", "device-2", "TIY", "1.0"));
                var remote = new CurrentTune();
                var local = new CurrentTune();
                remote.UserParams.TuneName = "From another device";
                local.UserParams.TuneName = "On this device";
                // A fixed UTC time, so the downloaded tune's LastUpdatedDateTimeUTC can be
                // compared for exact equality.
                var updated = new DateTime(2024, 5, 1, 10, 20, 30, DateTimeKind.Utc);
                Assert.True((await otherDevice.Sync(new TIY_SavedTuneBindingModel()
                {
                    TuneID = remote.TuneID, TuneName = remote.UserParams.TuneName, CarID = "1247", MD5Hash = "x", SerialisedTuneData = JsonConvert.SerializeObject(remote),
                    CreatedDateTimeUTC = updated, LastUsedDateTimeUTC = updated, LastUpdatedDateTimeUTC = updated
                })).Success);
                // The local tune is saved before sync is switched on, so the service must upload
                // it itself.
                using (var svc = new TuneStorageService())
                    await svc.SaveTuneParams(local);
                try
                {
                    RSCloudSyncService.Initialise("alice", "secret");

                    // Waits for both directions at once: the local tune has reached the server,
                    // and the remote tune is stored here, marked synced and carrying the same
                    // update time.
                    await Until(async () => (await otherDevice.GetSavedTunesSummary()).Result.Any(t => t.TuneID == local.TuneID)
                        && (await Local()).Any(t => t.TuneID == remote.TuneID && t.IsSynced && t.LastUpdatedDateTimeUTC == updated));
                    Assert.Equal("On this device", (await otherDevice.GetSavedTune(local.TuneID)).Result.TuneName);
                    using (var svc = new TuneStorageService())
                        Assert.Equal("From another device", (await svc.LoadTune(remote.TuneID)).UserParams.TuneName);

                    // Synced, so the deletion goes up and the local row goes once the service has it
                    await Until(async () => (await Local()).Single(t => t.TuneID == local.TuneID).IsSynced);
                    // DeleteTune must report success for a tune that has already been synced.
                    using (var svc = new TuneStorageService())
                        Assert.True(await svc.DeleteTune(local.TuneID));
                    // Done only when the server lists the tune as deleted and the local database
                    // no longer has the row, even when deleted rows are included.
                    await Until(async () => (await otherDevice.GetSavedTunesSummary()).Result.Single(t => t.TuneID == local.TuneID).IsDeleted
                        && !(await Local(true)).Any(t => t.TuneID == local.TuneID));
                }
                finally
                {
                    // Runs even after a failure: sync is switched off, and the downloaded tune is
                    // removed so it does not stay in the local database after the test.
                    RSCloudSyncService.Initialise(null, null);
                    using (var repo = new TIYRepository())
                        await repo.DeleteSavedTune(remote.TuneID, true);
                }
            }
        }

        [Fact]
        public void Login_WrongPasswordIsRefused_RightOneTurnsSyncOnAndIsKept_LogoutTurnsItOff()
        {
            using (var server = RSCloudServer.Start("--user", "alice:secret"))
            {
                Environment.SetEnvironmentVariable("RSCLOUD_URL", server.Url);
                // The page is built and read through TestDevice.Ui, while its controls are changed
                // inside Looper.Main.Run.
                var page = TestDevice.Ui(() => new LoginPage());
                string Message() => TestDevice.Ui(() => page.FindByName<Label>("lblMessage").Text);
                // Both entries are filled and the click is sent in one main-looper run, so the
                // click sees both values.
                void Login(string password) => Looper.Main.Run(() =>
                {
                    page.FindByName<Entry>("valueEmail").Text = "alice";
                    page.FindByName<Entry>("valuePassword").Text = password;
                    page.FindByName<Button>("btnLogin").SendClicked();
                });

                Login("wrong");
                TestDevice.Until(() => page.FindByName<Label>("lblIconFailure").IsVisible);
                Assert.Equal("The user name or password is incorrect.", Message());
                // A refused login leaves sync off both in the service and in the app's settings.
                Assert.False(RSCloudSyncService.RSCloudSyncEnabled || App.SettingsSvc.Settings.EnableRSCloudSync);

                Login("secret");
                TestDevice.Until(() => page.FindByName<Label>("lblIconSuccess").IsVisible);
                Assert.StartsWith("Login Successful", Message());
                Assert.True(RSCloudSyncService.RSCloudSyncEnabled);
                // A new SettingsService is read, not App.SettingsSvc, so the check is on what was
                // kept rather than only on what is in memory.
                var kept = new SettingsService().Settings;
                Assert.True(kept.EnableRSCloudSync);
                // The stored password is not the plain text, yet both the user name and the
                // password decrypt back to what was typed.
                Assert.NotEqual("secret", kept.RSCloudPassword_Encrypted);
                Assert.Equal(("alice", "secret"), (kept.DecryptRSCloudUserName(), kept.DecryptRSCloudPassword()));

                Looper.Main.Run(() => page.FindByName<Button>("btnLogout").SendClicked());
                TestDevice.Until(() => page.FindByName<Button>("btnLogin").IsVisible);
                // Logging out turns sync off both in the service and in the kept settings, which
                // are read again through a new SettingsService.
                Assert.False(RSCloudSyncService.RSCloudSyncEnabled || new SettingsService().Settings.EnableRSCloudSync);
            }
        }
    }
}
