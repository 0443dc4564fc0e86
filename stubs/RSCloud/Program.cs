// Stands in for the cloud service the app syncs saved tunes with (the account sign-in and the TIY tune
// endpoints that RSCloudPublic's TokenHelper and SyncInterface_TIY call), for runs and tests on this machine.
// Sign-in is a plain stand-in: the users it is started with get a bearer token, others are refused.
// Tunes are kept for real per user, in memory and, with --data, in a JSON file.
// Options: --urls http://127.0.0.1:PORT, --user name:password (repeatable), --users FILE (one name:password a line),
// --data FILE.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using RSCloudPublic.BindingModels;
using RSCloudPublic.ViewModels;

namespace RSCloud
{
    public static class Server
    {
        public static void Main(string[] args) => Build(args).Run();

        public static WebApplication Build(string[] args)
        {
            var users = new Dictionary<string, string>();
            string dataFile = null;
            var rest = new List<string>();
            for (int i = 0; i < args.Length; i++)
            {
                if (args[i] == "--user" && i + 1 < args.Length)
                    AddUser(users, args[++i]);
                else if (args[i] == "--users" && i + 1 < args.Length)
                    foreach (string line in File.ReadAllLines(args[++i]).Where(l => l.Trim().Length > 0))
                        AddUser(users, line.Trim());
                else if (args[i] == "--data" && i + 1 < args.Length)
                    dataFile = args[++i];
                else
                    rest.Add(args[i]);
            }

            var store = new TuneStore(dataFile);
            var tokens = new ConcurrentDictionary<string, string>();

            var builder = WebApplication.CreateBuilder(rest.ToArray());
            builder.Logging.AddFilter("Microsoft.AspNetCore", LogLevel.Warning);
            var app = builder.Build();

            // The user a request's bearer token was given to, or null
            string UserOf(HttpRequest req)
            {
                string auth = req.Headers.Authorization.ToString();
                return auth.StartsWith("Bearer ") && tokens.TryGetValue(auth.Substring(7), out string user) ? user : null;
            }
            IResult Denied() => Results.Text("Authorization has been denied for this request.", statusCode: 401);

            app.MapPost("/api/v1/Account/Token", async (HttpRequest req) =>
            {
                var login = await Read<LoginRequest>(req);
                if (login == null)
                    return Results.Text("Invalid request.", statusCode: 400);
                if (login.UserName == null || !users.TryGetValue(login.UserName, out string password) || password != login.Password)
                    return Results.Text("The user name or password is incorrect.", statusCode: 401);
                string token = Guid.NewGuid().ToString("N");
                tokens[token] = login.UserName;
                return Json(new { AccessToken = token });
            });

            app.MapPost("/api/v1/TIY/SaveTune", async (HttpRequest req) =>
            {
                string user = UserOf(req);
                if (user == null)
                    return Denied();
                var tune = await Read<TIY_SavedTuneBindingModel>(req);
                if (tune == null || tune.TuneID == Guid.Empty)
                    return Results.Text("Invalid tune.", statusCode: 400);
                store.Save(user, tune);
                return Results.Ok();
            });

            app.MapGet("/api/v1/TIY/SavedTuneSummary", (HttpRequest req) =>
            {
                string user = UserOf(req);
                return user == null ? Denied() : Json(store.List(user).Select(t => new TIY_SavedTunesSummaryViewModel()
                {
                    TuneName = t.TuneName,
                    TuneID = t.TuneID,
                    MD5Hash = t.MD5Hash,
                    IsDeleted = t.DeletedDateTimeUTC.HasValue,
                    LastUpdatedDateTimeUTC = t.LastUpdatedDateTimeUTC
                }).ToList());
            });

            app.MapGet("/api/v1/TIY/GetTune", (HttpRequest req, Guid tuneID) =>
            {
                string user = UserOf(req);
                if (user == null)
                    return Denied();
                var tune = store.Get(user, tuneID);
                return tune == null ? Results.Ok() : Json(tune);
            });

            return app;
        }

        static void AddUser(Dictionary<string, string> users, string nameAndPassword)
        {
            int colon = nameAndPassword.IndexOf(':');
            if (colon <= 0)
                throw new ArgumentException($"A user is name:password, not \"{nameAndPassword}\"");
            users[nameAndPassword.Substring(0, colon)] = nameAndPassword.Substring(colon + 1);
        }

        // The client reads and writes with Newtonsoft's defaults (enums as numbers, dates round-tripped as sent)
        static async Task<T> Read<T>(HttpRequest req) where T : class
        {
            try
            {
                using (var reader = new StreamReader(req.Body))
                    return JsonConvert.DeserializeObject<T>(await reader.ReadToEndAsync());
            }
            catch (JsonException)
            {
                return null;
            }
        }

        static IResult Json(object value) => Results.Content(JsonConvert.SerializeObject(value), "application/json");

        class LoginRequest
        {
            public string UserName { get; set; }
            public string Password { get; set; }
            public string DeviceID { get; set; }
            public string AppCode { get; set; }
            public string AppVersion { get; set; }
        }
    }

    /// <summary>
    /// Saved tunes per user; the copy with the newer LastUpdatedDateTimeUTC wins.
    /// </summary>
    class TuneStore
    {
        private readonly string _dataFile;
        private readonly Dictionary<string, Dictionary<Guid, TIY_SavedTuneBindingModel>> _tunes;

        public TuneStore(string dataFile)
        {
            _dataFile = dataFile;
            _tunes = dataFile != null && File.Exists(dataFile)
                ? JsonConvert.DeserializeObject<Dictionary<string, Dictionary<Guid, TIY_SavedTuneBindingModel>>>(File.ReadAllText(dataFile))
                : new Dictionary<string, Dictionary<Guid, TIY_SavedTuneBindingModel>>();
        }

        public void Save(string user, TIY_SavedTuneBindingModel tune)
        {
            lock (_tunes)
            {
                if (!_tunes.TryGetValue(user, out var tunes))
                    _tunes[user] = tunes = new Dictionary<Guid, TIY_SavedTuneBindingModel>();
                if (tunes.TryGetValue(tune.TuneID, out var stored) && stored.LastUpdatedDateTimeUTC > tune.LastUpdatedDateTimeUTC)
                    return;
                tunes[tune.TuneID] = tune;
                if (_dataFile != null)
                {
                    File.WriteAllText(_dataFile + ".tmp", JsonConvert.SerializeObject(_tunes));
                    File.Move(_dataFile + ".tmp", _dataFile, true);
                }
            }
        }

        public List<TIY_SavedTuneBindingModel> List(string user)
        {
            lock (_tunes)
                return _tunes.TryGetValue(user, out var tunes) ? tunes.Values.ToList() : new List<TIY_SavedTuneBindingModel>();
        }

        public TIY_SavedTuneBindingModel Get(string user, Guid tuneID)
        {
            lock (_tunes)
                return _tunes.TryGetValue(user, out var tunes) && tunes.TryGetValue(tuneID, out var tune) ? tune : null;
        }
    }
}
