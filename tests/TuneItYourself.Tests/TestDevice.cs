using System;
using System.IO;
using System.Threading;
using Android.StandIn;
using Xamarin.Forms;
using Xunit;

namespace TuneItYourself.Tests
{
    /// <summary>
    /// One stand-in device for the tests in this process: a temp folder as its storage, Xamarin.Forms on the
    /// Android stand-in and the app created on its main thread. Tests that use it share the "Device" collection.
    /// </summary>
    [CollectionDefinition("Device")]
    public class TestDevice
    {
        static readonly object _lock = new object();

        public static void Start()
        {
            lock (_lock)
            {
                if (Application.Current != null)
                    return;
                var storage = Path.Combine(Path.GetTempPath(), "tiy-tests-" + Environment.ProcessId);
                Directory.CreateDirectory(Path.Combine(storage, "Documents"));
                AppDomain.CurrentDomain.ProcessExit += (s, e) => Directory.Delete(storage, true);
                Environment.SetEnvironmentVariable("HOME", storage);
                Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Path.Combine(storage, ".config"));
                // The app finds its own address through the gateway this setting names: this machine
                Environment.SetEnvironmentVariable("TIY_LAN_GATEWAY", "127.0.0.1");
                Forms.Init(null, null);
                Looper.Main.Run(() => new App());
            }
        }

        public static T Ui<T>(Func<T> read) { T value = default(T); Looper.Main.Run(() => value = read()); return value; }

        public static void Until(Func<bool> done)
        {
            for (int i = 0; i < 200 && !Ui(done); i++)
                Thread.Sleep(25);
            Assert.True(Ui(done));
        }
    }
}
