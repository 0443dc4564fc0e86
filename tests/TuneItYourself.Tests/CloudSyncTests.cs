using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using RSCloudPublic.BindingModels;
using RSCloudPublic.Helpers;
using RSCloudPublic.Sync;
using Xunit;

namespace TuneItYourself.Tests
{
    public class CloudSyncTests
    {
        static TokenHelper SignIn(RSCloudServer server, string user, string password) =>
            new TokenHelper(user, password, "device-1", "TIY", "1.0") { ServiceAddress = server.Url };

        static TIY_SavedTuneBindingModel Tune(Guid id, DateTime updated, DateTime? deleted = null) => new TIY_SavedTuneBindingModel()
        {
            TuneID = id, TuneName = "Test tune", CarID = "1247", MD5Hash = "abc" + updated.Ticks, SerialisedTuneData = "{}",
            LastUpdatedDateTimeUTC = updated, DeletedDateTimeUTC = deleted
        };

        [Fact]
        public async Task SignIn_WrongPasswordIsRefused()
        {
            using (var server = RSCloudServer.Start("--user", "alice:secret"))
            {
                var tokens = SignIn(server, "alice", "wrong");
                Assert.False(await tokens.Login(null));
                Assert.False(string.IsNullOrEmpty(tokens.LastErrorMessage));
                Assert.False((await new SyncInterface_TIY(tokens).Sync(Tune(Guid.NewGuid(), DateTime.UtcNow))).Success);
            }
        }

        [Fact]
        public async Task Tunes_UploadListFetchDelete_NewerWins()
        {
            using (var server = RSCloudServer.Start("--user", "alice:secret"))
            {
                var sync = new SyncInterface_TIY(SignIn(server, "alice", "secret"));
                Guid id = Guid.NewGuid();
                var updated = new DateTime(2024, 5, 1, 10, 20, 30, DateTimeKind.Utc);
                Assert.True((await sync.Sync(Tune(id, updated))).Success);

                var summary = (await sync.GetSavedTunesSummary()).Result.Single();
                Assert.Equal((id, "abc" + updated.Ticks, false, updated), (summary.TuneID, summary.MD5Hash, summary.IsDeleted, summary.LastUpdatedDateTimeUTC));
                var fetched = await sync.GetSavedTune(id);
                Assert.True(fetched.Success);
                Assert.Equal(updated, fetched.Result.LastUpdatedDateTimeUTC);
                Assert.Equal("{}", fetched.Result.SerialisedTuneData);

                Assert.True((await sync.Sync(Tune(id, updated.AddMinutes(1), updated.AddMinutes(1)))).Success);
                Assert.True((await sync.Sync(Tune(id, updated))).Success); // older copy: kept out
                Assert.True((await sync.GetSavedTunesSummary()).Result.Single().IsDeleted);
            }
        }

        [Fact]
        public async Task Tunes_ArePerUser_AndSurviveARestart()
        {
            string data = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".json");
            string[] args = { "--user", "alice:secret", "--user", "bob:pw", "--data", data };
            Guid id = Guid.NewGuid();
            try
            {
                using (var server = RSCloudServer.Start(args))
                    Assert.True((await new SyncInterface_TIY(SignIn(server, "alice", "secret")).Sync(Tune(id, DateTime.UtcNow))).Success);

                using (var server = RSCloudServer.Start(args))
                {
                    var bob = new SyncInterface_TIY(SignIn(server, "bob", "pw"));
                    Assert.Empty((await bob.GetSavedTunesSummary()).Result);
                    Assert.Null((await bob.GetSavedTune(id)).Result);
                    Assert.Equal(id, (await new SyncInterface_TIY(SignIn(server, "alice", "secret")).GetSavedTunesSummary()).Result.Single().TuneID);
                }
            }
            finally
            {
                File.Delete(data);
            }
        }
    }
}
