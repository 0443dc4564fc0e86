using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using TelemetryInterfaces;

namespace TuneItYourself.Tests
{
    /// <summary>
    /// Runs the app from its start, the built head on the stand-in device, in its own process with its own
    /// device folder; commands go to its standard input, its screen comes back as text.
    /// </summary>
    public sealed class DeviceRun : IDisposable
    {
        readonly Process _process;
        readonly StringBuilder _screen = new StringBuilder();

        public string Folder { get; }
        public string Documents => Path.Combine(Folder, "Documents");

        readonly bool _ownFolder;

        /// <summary>
        /// A new device, or the one whose folder is given (as a phone keeps its storage between starts).
        /// </summary>
        public DeviceRun(string settingsJson = null, string folder = null)
        {
            _ownFolder = folder == null;
            Folder = folder ?? Directory.CreateTempSubdirectory("tiy-device").FullName;
            Directory.CreateDirectory(Documents);
            if (settingsJson != null)
                File.WriteAllText(Path.Combine(Documents, "app.settings"), settingsJson);
            var start = new ProcessStartInfo("dotnet", "exec \"" + Head + "\"")
            {
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                UseShellExecute = false,
            };
            start.Environment["TIY_DEVICE_DIR"] = Folder;
            start.Environment["TIY_LAN_GATEWAY"] = "127.0.0.1";
            _process = Process.Start(start);
            _process.OutputDataReceived += (s, e) => { lock (_screen) _screen.AppendLine(e.Data); };
            _process.ErrorDataReceived += (s, e) => { lock (_screen) _screen.AppendLine(e.Data); };
            _process.BeginOutputReadLine();
            _process.BeginErrorReadLine();
        }

        /// <summary>
        /// The head as its own build left it (its dependencies and native libraries beside it), in this build's configuration.
        /// </summary>
        static string Head
        {
            get
            {
                var tfm = new DirectoryInfo(AppContext.BaseDirectory.TrimEnd('/'));
                var root = tfm.Parent;
                while (!File.Exists(Path.Combine(root.FullName, "TuneItYourself.sln")))
                    root = root.Parent;
                return Path.Combine(root.FullName, "TuneItYourself.Droid", "bin", tfm.Parent.Name, tfm.Name, "TuneItYourself.Droid.dll");
            }
        }

        public string Screen { get { lock (_screen) return _screen.ToString(); } }

        public void Type(params string[] commands)
        {
            foreach (var command in commands)
                _process.StandardInput.WriteLine(command);
            _process.StandardInput.Flush();
        }

        /// <summary>
        /// Waits until the screen shows the text, at most the given seconds.
        /// </summary>
        public bool WaitFor(string text, int seconds = 30)
        {
            var until = DateTime.UtcNow.AddSeconds(seconds);
            while (DateTime.UtcNow < until)
            {
                if (Screen.Contains(text))
                    return true;
                Thread.Sleep(100);
            }
            return false;
        }

        /// <summary>
        /// Records the beta testers' reward in the device's database, as a device that earned it has (the app
        /// creates the database on its first start).
        /// </summary>
        public static void RecordBetaTestersReward(string folder)
        {
            using (var db = new Microsoft.Data.Sqlite.SqliteConnection("Data Source=" + Path.Combine(folder, "Documents", "TuneItYourself.db")))
            {
                db.Open();
                var insert = db.CreateCommand();
                insert.CommandText = "INSERT INTO SubscriptionStates (SubscriptionActive, SubscriptionIsCancelled, SubscriptionPeriodEndDateUTC, " +
                    "SubscriptionLastVerificationUTC, BetaTestersRewardActive) VALUES (0, 0, $never, $never, 1)";
                insert.Parameters.AddWithValue("$never", "0001-01-01 00:00:00");
                insert.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Plays the stand-in game to the app's port for the given seconds of the game, the given times faster.
        /// </summary>
        public static void Drive(string game, double seconds, int carID = 0, int speedup = 1)
        {
            var race = new Game.Race(game, carID == 0 ? Game.Race.DemoCar(game) : carID, 60);
            using (var udp = new UdpClient())
            {
                for (int i = 0; i < seconds * 60; i++)
                {
                    var datagram = race.Next();
                    udp.Send(datagram, datagram.Length, new IPEndPoint(IPAddress.Loopback, TelemetryReader.Port));
                    Thread.Sleep(1000 / 60 / speedup);
                }
            }
        }

        /// <summary>
        /// Ends the input, so the device closes the app, and gives back the whole screen.
        /// </summary>
        public string Finish()
        {
            _process.StandardInput.Close();
            if (!_process.WaitForExit(60000))
                _process.Kill(true);
            _process.WaitForExit();
            return Screen;
        }

        public void Dispose()
        {
            if (!_process.HasExited)
                _process.Kill(true);
            _process.Dispose();
            if (_ownFolder)
                try { Directory.Delete(Folder, true); } catch (IOException) { }
        }
    }
}
